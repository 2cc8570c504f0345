/*
 * Keeps the organisation's cash accounts in order and builds the forecast components that pay into
 * them. SetMainBankOpeningBalance first replaces the account list with a sanitised copy, then
 * finds or creates the main bank account and sets its opening balance. SanitiseCashAccounts
 * rebuilds each account, using NormaliseCashAccountType and NormaliseChartColor for its type and
 * colour, and adds default pots for the profile type. CreateComponent builds revenue, expense or
 * one-off components from flat values. CloneComponentForPropagation either feeds an existing
 * component's values back through CreateComponent or deep-copies it through JSON. Both paths
 * filter payment distributions against the shared Organisation and Organisations state.
 */
using System.Text.Json;
using DailyForecast.Domain;

namespace DailyForecast.Infrastructure;

public sealed partial class ForecastWorkspaceStore
{
    /// <summary>
    /// The main account is chosen in this order: the first account typed BankAccount, then the
    /// first account named "Main Current Account" in any case, then the first account of any kind.
    /// It returns null only when the list is empty.
    /// </summary>
    private CashAccount? MainBankAccount() =>
        Organisation.Settings.CashAccounts.FirstOrDefault(account => account.AccountType == CashAccountType.BankAccount)
        ?? Organisation.Settings.CashAccounts.FirstOrDefault(account => account.Name.Equals("Main Current Account", StringComparison.OrdinalIgnoreCase))
        ?? Organisation.Settings.CashAccounts.FirstOrDefault();

    /// <summary>
    /// Sanitising builds new CashAccount objects, so a reference to an account taken before this
    /// call no longer points into the list; the balance is written to the sanitised object that the
    /// list now holds.
    /// </summary>
    private void SetMainBankOpeningBalance(decimal openingBankBalance)
    {
        Organisation.Settings.CashAccounts = SanitiseCashAccounts(Organisation.Settings.CashAccounts, Organisation.ProfileType);
        var mainBank = MainBankAccount();
        if (mainBank is null)
        {
            Organisation.Settings.CashAccounts.Add(new CashAccount
            {
                Name = "Main Current Account",
                AccountType = CashAccountType.BankAccount,
                OpeningBalance = openingBankBalance,
                IsActive = true,
                ShowOnDashboard = true,
                ChartColor = DefaultChartColor(CashAccountType.BankAccount, "Main Current Account")
            });
            return;
        }

        // An existing account found by name or position is promoted to BankAccount and
        // reactivated. This keeps the BankAccount lookup hitting the same account next time.
        mainBank.OpeningBalance = openingBankBalance;
        mainBank.AccountType = CashAccountType.BankAccount;
        mainBank.IsActive = true;
    }

    /// <summary>
    /// Amounts are stored as absolute values, so a negative input such as -250 becomes 250.
    /// Direction comes from the component kind, or from oneOffDirection for one-offs. Payment terms
    /// below zero are raised to 0, and the payment day is the start date's day, so a 31 January
    /// start gives 31.
    /// </summary>
    private ForecastComponent CreateComponent(
        ForecastComponentType type,
        Guid? componentId,
        string name,
        decimal amount,
        DateOnly startDate,
        DateOnly? endDate,
        Frequency frequency,
        string category,
        CashDirection oneOffDirection,
        int paymentTermsDays,
        string accountName,
        decimal startingBalance,
        PaymentBucket bucket,
        bool reserveVatToPot,
        bool reserveTaxToPot,
        string repaymentAccountName,
        bool stopWhenRepaymentAccountCleared,
        List<PaymentDistribution> distributions)
    {
        // Revenue, expense and every other type value map to three concrete kinds; any other type
        // becomes a one-off. The stop-when-cleared flag is kept only when the cleaned repayment
        // name is non-blank, and for one-offs only when money goes out. One-offs always start with
        // VAT off, inclusive, at a zero rate.
        ForecastComponent component = type switch
        {
            ForecastComponentType.RevenueStream => new RevenueStreamComponent
            {
                AccountName = CleanAccountName(accountName),
                RepaymentAccountName = string.Empty,
                StopWhenRepaymentAccountCleared = false,
                Amount = Math.Abs(amount),
                Frequency = frequency,
                PaymentTermsDays = Math.Max(0, paymentTermsDays),
                PaymentDayOfMonth = startDate.Day
            },
            ForecastComponentType.ExpenseStream => new ExpenseStreamComponent
            {
                AccountName = CleanAccountName(accountName),
                RepaymentAccountName = CleanRepaymentAccountName(repaymentAccountName, accountName),
                StopWhenRepaymentAccountCleared = !string.IsNullOrWhiteSpace(CleanRepaymentAccountName(repaymentAccountName, accountName)) && stopWhenRepaymentAccountCleared,
                Amount = Math.Abs(amount),
                Frequency = frequency,
                PaymentDayOfMonth = startDate.Day,
                SupplierPaymentTermsDays = Math.Max(0, paymentTermsDays)
            },
            _ => new OneOffEventComponent
            {
                EventDate = startDate,
                RepaymentAccountName = oneOffDirection == CashDirection.Out ? CleanRepaymentAccountName(repaymentAccountName, accountName) : string.Empty,
                StopWhenRepaymentAccountCleared = oneOffDirection == CashDirection.Out && !string.IsNullOrWhiteSpace(CleanRepaymentAccountName(repaymentAccountName, accountName)) && stopWhenRepaymentAccountCleared,
                Amount = Math.Abs(amount),
                CashDirection = oneOffDirection,
                AccountName = CleanAccountName(accountName),
                VatApplies = false,
                VatInclusive = true,
                VatRate = 0m
            }
        };

        // Only a supplied id replaces the Id the new object was created with, which lets a clone
        // keep its source's identity.
        if (componentId.HasValue)
        {
            component.Id = componentId.Value;
        }
        // Name and category must be non-null, because Trim on null throws NullReferenceException.
        component.Name = name.Trim();
        component.Category = category.Trim();
        component.StartDate = startDate;
        // One-offs never carry an end date, whatever endDate was passed.
        component.EndDate = component is OneOffEventComponent ? null : endDate;
        component.StartingBalance = startingBalance;
        component.Bucket = bucket;
        component.ReserveVatToPot = reserveVatToPot;
        component.ReserveTaxToPot = reserveTaxToPot;
        component.Distributions = SanitiseDistributions(distributions);
        // Tags always come from the type here; CloneComponentForPropagation overwrites them
        // afterwards with the source's tags.
        component.Tags = ComponentTags(type);
        return component;
    }

    /// <summary>
    /// Reads each flat value from the source through the ComponentRaw* and related helpers, builds
    /// a component of the same kind, then copies the fields CreateComponent does not take. The
    /// result keeps the source's Id on both paths.
    /// </summary>
    private ForecastComponent CloneComponentForPropagation(ForecastComponent source)
    {
        ForecastComponentType type = source.ComponentType;
        Guid? componentId = source.Id;
        string name = source.Name;
        // Amount, frequency and direction rebuild revenue, expense and one-off kinds below; other
        // kinds are copied whole.
        decimal amount = ComponentRawAmount(source);
        // For a one-off, the event date rather than StartDate seeds the rebuild, and
        // CreateComponent writes it back to both EventDate and StartDate.
        DateOnly startDate = source is OneOffEventComponent oneOffComponent ? oneOffComponent.EventDate : source.StartDate;
        DateOnly? endDate = source.EndDate;
        Frequency frequency = ComponentRawFrequency(source);
        string category = source.Category;
        // Kinds other than one-offs take a direction from their type: revenue gives In and every
        // other type gives Out. Only the one-off branch of CreateComponent reads this value.
        CashDirection oneOffDirection = source is OneOffEventComponent eventComponent ? eventComponent.CashDirection : DirectionForType(source.ComponentType);
        int paymentTermsDays = ComponentPaymentTerms(source);
        string accountName = ComponentAccountName(source);
        decimal startingBalance = source.StartingBalance;
        PaymentBucket bucket = source.Bucket;
        bool reserveVatToPot = source.ReserveVatToPot;
        bool reserveTaxToPot = source.ReserveTaxToPot;
        string repaymentAccountName = source.RepaymentAccountName;
        bool stopWhenRepaymentAccountCleared = source.StopWhenRepaymentAccountCleared;
        // This is the source's own list, but both paths pass it through SanitiseDistributions,
        // which builds new entries, so the clone shares no distribution objects with the source.
        List<PaymentDistribution> distributions = source.Distributions;
        // CreateComponent builds any other kind as a single one-off, so a staff cost, loan, asset,
        // funding or tax liability is copied whole instead, keeping its schedule and cash direction.
        ForecastComponent clone = type is not (ForecastComponentType.RevenueStream or ForecastComponentType.ExpenseStream or ForecastComponentType.OneOffEvent)
            ? CopyComponent(source, distributions)
            : CreateComponent(
                type,
                componentId,
                name,
                amount,
                startDate,
                endDate,
                frequency,
                category,
                oneOffDirection,
                paymentTermsDays,
                accountName,
                startingBalance,
                bucket,
                reserveVatToPot,
                reserveTaxToPot,
                repaymentAccountName,
                stopWhenRepaymentAccountCleared,
                distributions);
        // These fields are set after either path so that rebuilt and copied clones end up alike.
        // Occurrence overrides and the VAT treatment are rebuilt as new objects, so editing them
        // on the clone leaves the source unchanged. source.VatTreatment must be non-null here.
        clone.Description = source.Description;
        clone.Tags = source.Tags.ToList();
        clone.OccurrenceOverrides = source.OccurrenceOverrides.Select(occurrence => new ForecastOccurrenceOverride
        {
            Date = occurrence.Date,
            AdjustedDate = occurrence.AdjustedDate,
            Amount = occurrence.Amount,
            Notes = occurrence.Notes
        }).ToList();
        clone.Enabled = source.Enabled;
        clone.VatTreatment = new VatTreatment
        {
            Applies = source.VatTreatment.Applies,
            Rate = source.VatTreatment.Rate
        };
        clone.Notes = source.Notes;
        return clone;
    }

    /// <summary>
    /// A serialise-then-deserialise round trip with the shared options gives a copy that holds no
    /// object references to the source. The null-forgiving operator assumes the JSON never
    /// deserialises to null. Distributions are then replaced with a sanitised copy of the list
    /// passed in.
    /// </summary>
    private ForecastComponent CopyComponent(ForecastComponent source, List<PaymentDistribution> distributions)
    {
        ForecastComponent copy = JsonSerializer.Deserialize<ForecastComponent>(
            JsonSerializer.Serialize(source, ForecastJsonSerializer.Options), ForecastJsonSerializer.Options)!;
        copy.Distributions = SanitiseDistributions(distributions);
        return copy;
    }

    /// <summary>
    /// Every type other than revenue and expense is tagged one-off, to match the way
    /// CreateComponent builds it.
    /// </summary>
    private static List<string> ComponentTags(ForecastComponentType type) => type switch
    {
        ForecastComponentType.RevenueStream => ["component", "revenue"],
        ForecastComponentType.ExpenseStream => ["component", "expense"],
        _ => ["component", "one-off"]
    };

    private static CashDirection DirectionForType(ForecastComponentType type) => type == ForecastComponentType.RevenueStream
        ? CashDirection.In
        : CashDirection.Out;

    /// <summary>
    /// Staff cost sums salary, employer NI and pension and divides by 12; for example, 30,000 +
    /// 3,000 + 3,000 gives 3,000. Kinds not listed give 0. During cloning, only the revenue,
    /// expense and one-off values here feed a rebuild.
    /// </summary>
    private static decimal ComponentRawAmount(ForecastComponent component) => component switch
    {
        RevenueStreamComponent revenue => revenue.Amount,
        ExpenseStreamComponent expense => expense.Amount,
        StaffCostComponent staff => (staff.GrossSalary + staff.EmployerNi + staff.PensionContribution) / 12m,
        OneOffEventComponent eventComponent => eventComponent.Amount,
        AssetPurchaseComponent asset => asset.PurchaseAmount,
        FundingComponent funding => funding.Amount,
        TaxLiabilityComponent tax => tax.Amount,
        LoanComponent loan => loan.RepaymentAmount,
        _ => 0m
    };

    /// <summary>
    /// Kinds without a repeating schedule of their own report OneOff.
    /// </summary>
    private static Frequency ComponentRawFrequency(ForecastComponent component) => component switch
    {
        RevenueStreamComponent revenue => revenue.Frequency,
        ExpenseStreamComponent expense => expense.Frequency,
        StaffCostComponent staff => staff.PaymentFrequency,
        LoanComponent loan => loan.RepaymentFrequency,
        _ => Frequency.OneOff
    };

    /// <summary>
    /// Only revenue, expense and asset purchases carry payment terms; every other kind reports 0
    /// days.
    /// </summary>
    private static int ComponentPaymentTerms(ForecastComponent component) => component switch
    {
        RevenueStreamComponent revenue => revenue.PaymentTermsDays,
        ExpenseStreamComponent expense => expense.SupplierPaymentTermsDays,
        AssetPurchaseComponent asset => asset.PaymentTermsDays,
        _ => 0
    };

    /// <summary>
    /// Kinds not listed fall back to the default main account name.
    /// </summary>
    private static string ComponentAccountName(ForecastComponent component) => component switch
    {
        RevenueStreamComponent revenue => revenue.AccountName,
        ExpenseStreamComponent expense => expense.AccountName,
        StaffCostComponent staff => staff.AccountName,
        LoanComponent loan => loan.AccountName,
        AssetPurchaseComponent asset => asset.AccountName,
        FundingComponent funding => funding.AccountName,
        TaxLiabilityComponent tax => tax.AccountName,
        OneOffEventComponent oneOff => oneOff.AccountName,
        _ => "Main Current Account"
    };

    /// <summary>
    /// Steps run in order: accounts with blank names are dropped, a personal profile drops
    /// business-only accounts by type or name, and each survivor is rebuilt with a fresh Id if its
    /// Id was empty, a trimmed name, a normalised type and a colour. Grouping runs on the trimmed
    /// names and keeps the first of each, so "Savings" and " savings " collapse into the first one.
    /// Pots and director loan accounts are always shown on the dashboard.
    /// </summary>
    private static List<CashAccount> SanitiseCashAccounts(IEnumerable<CashAccount> accounts, ProfileType profileType)
    {
        var sanitised = (accounts ?? Array.Empty<CashAccount>())
            .Where(account => !string.IsNullOrWhiteSpace(account.Name))
            .Where(account => profileType == ProfileType.Business || !IsBusinessOnlyAccount(account))
            .Select(account =>
            {
                return new CashAccount
                {
                    Id = account.Id == Guid.Empty ? Guid.NewGuid() : account.Id,
                    Name = account.Name.Trim(),
                    AccountType = NormaliseCashAccountType(account, profileType),
                    OpeningBalance = account.OpeningBalance,
                    IsActive = account.IsActive,
                    ShowOnDashboard = account.ShowOnDashboard || account.AccountType is CashAccountType.VatPot or CashAccountType.CorporationTaxPot ||
                        account.Name.Equals("VAT Pot", StringComparison.OrdinalIgnoreCase) ||
                        account.Name.Equals("Corporation Tax Pot", StringComparison.OrdinalIgnoreCase) ||
                        NormaliseCashAccountType(account, profileType) == CashAccountType.DirectorLoanAccount,
                    ChartColor = NormaliseChartColor(account.ChartColor, NormaliseCashAccountType(account, profileType), account.Name)
                };
            })
            .GroupBy(account => account.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        // A list left empty after filtering always regains a main current account, which means the
        // lookup in SetMainBankOpeningBalance has something to find.
        if (sanitised.Count == 0)
        {
            sanitised.Add(new CashAccount { Name = "Main Current Account", AccountType = CashAccountType.BankAccount, IsActive = true, ChartColor = DefaultChartColor(CashAccountType.BankAccount, "Main Current Account") });
        }

        // A personal profile adds a Savings Pot only when no account is typed SavingsPot. It
        // returns early, so the VAT, corporation tax and director loan defaults below apply to
        // business profiles only.
        if (profileType == ProfileType.Personal)
        {
            if (!sanitised.Any(account => account.AccountType == CashAccountType.SavingsPot))
            {
                sanitised.Add(new CashAccount { Name = "Savings Pot", AccountType = CashAccountType.SavingsPot, IsActive = true, ShowOnDashboard = true, ChartColor = DefaultChartColor(CashAccountType.SavingsPot, "Savings Pot") });
            }

            return sanitised;
        }

        // The VAT and corporation tax pots are checked by name only, so an account typed VatPot
        // under another name does not stop "VAT Pot" from being added.
        if (!sanitised.Any(account => account.Name.Equals("VAT Pot", StringComparison.OrdinalIgnoreCase)))
        {
            sanitised.Add(new CashAccount { Name = "VAT Pot", AccountType = CashAccountType.VatPot, IsActive = true, ShowOnDashboard = true, ChartColor = DefaultChartColor(CashAccountType.VatPot, "VAT Pot") });
        }
        if (!sanitised.Any(account => account.Name.Equals("Corporation Tax Pot", StringComparison.OrdinalIgnoreCase)))
        {
            sanitised.Add(new CashAccount { Name = "Corporation Tax Pot", AccountType = CashAccountType.CorporationTaxPot, IsActive = true, ShowOnDashboard = true, ChartColor = DefaultChartColor(CashAccountType.CorporationTaxPot, "Corporation Tax Pot") });
        }
        // Any account already typed DirectorLoanAccount counts, so a differently named director loan
        // account stops the default one from being added.
        if (!sanitised.Any(account => account.AccountType == CashAccountType.DirectorLoanAccount || account.Name.Equals("Director Loan Account", StringComparison.OrdinalIgnoreCase)))
        {
            sanitised.Add(new CashAccount { Name = "Director Loan Account", AccountType = CashAccountType.DirectorLoanAccount, IsActive = true, ShowOnDashboard = true, ChartColor = DefaultChartColor(CashAccountType.DirectorLoanAccount, "Director Loan Account") });
        }

        return sanitised;
    }

    /// <summary>
    /// Only a trimmed "#" followed by exactly six hex digits is kept, and it is lowercased; for
    /// example, " #AABBCC " becomes "#aabbcc". Values such as "#abc" or "red" fall back to the
    /// default colour for the account type.
    /// </summary>
    private static string NormaliseChartColor(string? chartColor, CashAccountType accountType, string name)
    {
        if (!string.IsNullOrWhiteSpace(chartColor))
        {
            string color = chartColor.Trim();
            if (color.Length == 7 && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit))
            {
                return color.ToLowerInvariant();
            }
        }

        return DefaultChartColor(accountType, name);
    }

    /// <summary>
    /// The account type decides the colour. The name matters only for types without their own
    /// entry: a name containing "loan" in any case picks a separate colour.
    /// </summary>
    private static string DefaultChartColor(CashAccountType accountType, string name)
    {
        return accountType switch
        {
            CashAccountType.BankAccount => "#696cff",
            CashAccountType.VatPot => "#ab65ff",
            CashAccountType.CorporationTaxPot => "#ff6384",
            CashAccountType.DirectorLoanAccount => "#71dd37",
            CashAccountType.SavingsPot => "#ff9f43",
            CashAccountType.Investment => "#03c3ec",
            _ when name.Contains("loan", StringComparison.OrdinalIgnoreCase) => "#ffcf5c",
            _ => "#03c3ec"
        };
    }

    private static CashAccountType NormaliseCashAccountType(CashAccount account, ProfileType profileType)
    {
        // A personal profile never keeps a business-only type; such accounts become OtherPot.
        if (profileType == ProfileType.Personal && IsBusinessOnlyAccountType(account.AccountType))
        {
            return CashAccountType.OtherPot;
        }

        // For a business profile, every type other than DirectorLoanAccount passes through
        // unchanged.
        if (account.AccountType != CashAccountType.DirectorLoanAccount)
        {
            return account.AccountType;
        }

        // The DirectorLoanAccount type is kept only when the name also looks like a director loan.
        // Otherwise it is downgraded to OtherPot.
        return IsDirectorLoanAccountName(account.Name) ? CashAccountType.DirectorLoanAccount : CashAccountType.OtherPot;
    }

    private static bool IsBusinessOnlyAccountType(CashAccountType accountType) =>
        accountType is CashAccountType.VatPot or CashAccountType.CorporationTaxPot or CashAccountType.DirectorLoanAccount;

    /// <summary>
    /// A name match alone is enough, so on a personal profile a SavingsPot named "VAT Pot" is
    /// dropped.
    /// </summary>
    private static bool IsBusinessOnlyAccount(CashAccount account) =>
        IsBusinessOnlyAccountType(account.AccountType) ||
        account.Name.Equals("VAT Pot", StringComparison.OrdinalIgnoreCase) ||
        account.Name.Equals("Corporation Tax Pot", StringComparison.OrdinalIgnoreCase) ||
        IsDirectorLoanAccountName(account.Name);

    /// <summary>
    /// Matching is case-insensitive substring matching, so "My Director Loan" matches, but
    /// "Director's Loan" does not, because of the apostrophe.
    /// </summary>
    private static bool IsDirectorLoanAccountName(string name) =>
        name.Equals("Director Loan Account", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Directors Loan Account", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("director loan", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("directors loan", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entries with a blank account or a value that is not above zero are dropped. An entry aimed
    /// at another organisation is kept only when IsCrossProfileTransferAllowed permits the transfer
    /// from the current Organisation. Survivors are rebuilt with trimmed names, a fresh Id if
    /// theirs was empty, and values rounded to two places using Math.Round's default to-even rule,
    /// so 2.345 becomes 2.34. A null Name throws at Trim.
    /// </summary>
    private List<PaymentDistribution> SanitiseDistributions(IEnumerable<PaymentDistribution> distributions) =>
        (distributions ?? Array.Empty<PaymentDistribution>())
        .Where(distribution => !string.IsNullOrWhiteSpace(distribution.AccountName) && distribution.Value > 0m)
        .Where(distribution => !distribution.TargetOrganisationId.HasValue || IsCrossProfileTransferAllowed(Organisation.Id, distribution.TargetOrganisationId.Value))
        .Select(distribution => new PaymentDistribution
        {
            Id = distribution.Id == Guid.Empty ? Guid.NewGuid() : distribution.Id,
            Name = distribution.Name.Trim(),
            AccountName = distribution.AccountName.Trim(),
            TargetOrganisationId = distribution.TargetOrganisationId,
            TargetAccountId = distribution.TargetAccountId,
            TargetScenarioId = distribution.TargetScenarioId,
            CascadeToTargetScenarioClones = distribution.CascadeToTargetScenarioClones,
            DistributionType = distribution.DistributionType,
            Value = Math.Round(distribution.Value, 2)
        })
        .ToList();

    /// <summary>
    /// Both organisations must exist in Organisations and differ. Business-to-business and
    /// personal-to-personal transfers always return false. In either allowed direction, permission
    /// is read from the business organisation's AllowedTransferTargetProfileIds, which must contain
    /// the personal organisation's Id.
    /// </summary>
    private bool IsCrossProfileTransferAllowed(Guid sourceOrganisationId, Guid targetOrganisationId)
    {
        Organisation? source = Organisations.FirstOrDefault(item => item.Id == sourceOrganisationId);
        Organisation? target = Organisations.FirstOrDefault(item => item.Id == targetOrganisationId);
        if (source is null || target is null || source.Id == target.Id)
        {
            return false;
        }

        if (source.ProfileType == ProfileType.Business && target.ProfileType == ProfileType.Personal)
        {
            return source.Settings.AllowedTransferTargetProfileIds.Contains(target.Id);
        }

        return source.ProfileType == ProfileType.Personal && target.ProfileType == ProfileType.Business &&
               target.Settings.AllowedTransferTargetProfileIds.Contains(source.Id);
    }
}
