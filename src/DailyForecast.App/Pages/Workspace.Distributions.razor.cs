/*
 * Supports the workspace page's payment distributions, its settings form and its cash-flow export.
 * A distribution draft names its target with a string key, either a local account of this profile
 * or an account in another profile's scenario. ToPaymentDistribution turns a key into a saved
 * PaymentDistribution, and DistributionTargetKey with TryResolveExternalDistributionTarget turns a
 * saved one back into a key. Keys resolve only against the current ActiveAccounts and
 * CrossProfileTransferTargets, so a key whose target has gone is dropped or shown under its stored
 * name. The helpers also derive accounting-period deadlines and account labels, and build CSV text
 * from CashFlowRows.
 */
using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace DailyForecast.App.Pages;

public partial class Workspace : ComponentBase, IDisposable
{
    /// <summary>
    /// Looks for a positive transfer from the same component on the same date into a different
    /// account, and returns the first such account. If there is none, it falls back to the
    /// component's RepaymentAccountName in the selected scenario, and to "-" when that is also
    /// missing.
    /// </summary>
    private string DebtRepaymentTargetAccount(ForecastEvent repaymentEvent)
        => Result.Events
            .Where(e => e.ComponentId == repaymentEvent.ComponentId && e.Date == repaymentEvent.Date)
            .Where(e => e.Type == ForecastEventType.Transfer && e.Amount > 0)
            .Where(e => !e.AccountName.Equals(repaymentEvent.AccountName, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.AccountName)
            .FirstOrDefault()
            ?? SelectedScenario.Components.FirstOrDefault(component => component.Id == repaymentEvent.ComponentId)?.RepaymentAccountName
            ?? "-";

    /// <summary>
    /// For example, with a year starting 1 April, 2024-06-15 falls in the period ending 2025-03-31.
    /// Adding nine months gives 2025-12-31, so the result is 2026-01-01.
    /// </summary>
    private DateOnly S455DeadlineFor(DateOnly dateInAccountingPeriod)
    {
        // Use the organisation's own accounting period (financial year), which can
        // start on any month/day.
        var end = AccountingPeriodEndFor(
            dateInAccountingPeriod,
            Store.Organisation.Settings.FinancialYearStartMonth,
            Store.Organisation.Settings.FinancialYearStartDay);
        // AddMonths clamps to the end of a shorter month. A period ending 31 May therefore moves
        // to the last day of February, and the next line turns that into 1 March.
        end = end.AddMonths(9);
        return end.AddDays(1); // Nine months and one day after period end.
    }

    /// <summary>
    /// Finds the start of the period that holds the date and returns the day before the next start.
    /// With a 6 April start, 2025-02-10 comes before 2025-04-06, so the start becomes 2024-04-06
    /// and the end is 2025-04-05.
    /// </summary>
    private static DateOnly AccountingPeriodEndFor(DateOnly date, int startMonth, int startDay)
    {
        // Out-of-range settings are pulled into range rather than rejected, so month 0 becomes
        // January and month 13 becomes December.
        startMonth = Math.Clamp(startMonth, 1, 12);
        // Feb 29 start in a non-leap next year clamps to Feb 28. Acceptable.
        startDay = Math.Clamp(startDay, 1, DateTime.DaysInMonth(2024, startMonth));
        // The day is first checked against a leap year so that 29 February is kept as a setting.
        // It is then cut to the real length of the month in the date's own year.
        var start = new DateOnly(date.Year, startMonth, Math.Min(startDay, DateTime.DaysInMonth(date.Year, startMonth)));
        // A date earlier in the calendar year than this year's start belongs to the period that
        // began the year before.
        if (date < start) start = start.AddYears(-1);
        // For example, a start of 2024-04-01 gives an end of 2025-03-31.
        return start.AddYears(1).AddDays(-1);
    }

    /// <summary>
    /// VatPot takes its label from TaxPotLabel rather than a fixed string, which is why this method
    /// is not static. Any value not listed falls back to the enum name.
    /// </summary>
    private string AccountTypeLabel(CashAccountType accountType) => accountType switch
    {
        CashAccountType.BankAccount => "Bank account",
        CashAccountType.VatPot => TaxPotLabel,
        CashAccountType.CorporationTaxPot => "Corporation tax pot",
        CashAccountType.SavingsPot => "Savings pot",
        CashAccountType.DirectorLoanAccount => "Director loan account",
        CashAccountType.CreditCard => "Credit card",
        CashAccountType.Pension => "Pension",
        CashAccountType.Investment => "Investment",
        CashAccountType.OtherPot => "Other Account/Pot",
        _ => accountType.ToString()
    };

    /// <summary>
    /// Null, empty and whitespace-only categories all display as "Uncategorised".
    /// </summary>
    private static string CategoryLabel(string? category) =>
        string.IsNullOrWhiteSpace(category)
            ? "Uncategorised"
            : category;

    /// <summary>
    /// AddDistributionDraft uses this to prefer a non-business account as the default split target.
    /// </summary>
    private static bool IsBusinessOnlyAccountType(CashAccountType accountType) =>
        accountType == CashAccountType.VatPot ||
        accountType == CashAccountType.CorporationTaxPot ||
        accountType == CashAccountType.DirectorLoanAccount;

    /// <summary>
    /// Matches whole names without regard to case, so "dividends" matches but "Dividends paid" does
    /// not. The category must not be null.
    /// </summary>
    private static bool IsDirectorOrDividendCategory(string category) =>
        category.Equals("Director Drawings", StringComparison.OrdinalIgnoreCase) ||
        category.Equals("Dividend Declaration", StringComparison.OrdinalIgnoreCase) ||
        category.Equals("Dividends", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds the settings form from the stored organisation and plan, the preferences, and the
    /// database and authentication settings. DisplayDensity and VisualTheme are carried over from
    /// the current draft, so settingsDraft must already exist. Each cash account is copied into a
    /// new CashAccountDraft, so edits to the form do not touch the stored account objects.
    /// </summary>
    private void ResetSettingsDraft()
    {
        // The protect flag is also set when the stored connection string already tests as
        // protected, even if the saved setting says otherwise.
        settingsDraft = new SettingsDraft
        {
            OrganisationName = Store.Organisation.Name,
            CurrencyCode = Store.Organisation.CurrencyCode,
            CountryCode = Store.Organisation.CountryCode,
            VatRegistered = Store.Organisation.Settings.VatRegistered,
            DefaultVatRate = Store.Organisation.Settings.DefaultVatRate,
            CorporationTaxRate = Store.Organisation.Settings.CorporationTaxRate,
            VatQuarterStartMonth = Store.Organisation.Settings.VatQuarterStartMonth,
            AutomaticallyDeductVatPayments = Store.Organisation.Settings.AutomaticallyDeductVatPayments,
            VatPaymentMonthsAfterQuarterEnd = Store.Organisation.Settings.VatPaymentMonthsAfterQuarterEnd,
            VatPaymentDayOfMonth = Store.Organisation.Settings.VatPaymentDayOfMonth,
            FinancialYearStartMonth = Store.Organisation.Settings.FinancialYearStartMonth,
            FinancialYearStartDay = Store.Organisation.Settings.FinancialYearStartDay,
            ForecastStartDate = Store.Plan.StartDate,
            ForecastEndDate = Store.Plan.EndDate,
            DisplayDensity = settingsDraft.DisplayDensity,
            VisualTheme = settingsDraft.VisualTheme,
            CurrencySymbol = Preferences.CurrencySymbol,
            IndirectTaxName = Preferences.IndirectTaxName,
            DatabaseProvider = DatabaseSettings.Current.Provider,
            DatabaseConnectionString = DatabaseSettings.EffectiveConnectionStringForEditing,
            DatabaseName = DatabaseSettings.Current.DatabaseName,
            ProtectDatabaseConnectionString = DatabaseSettings.Current.ConnectionStringProtected || ConnectionStringProtector.IsProtected(DatabaseSettings.Current.ConnectionString),
            AzureAdDomain = AuthenticationSettings.EffectiveDomainForEditing,
            AzureAdTenantId = AuthenticationSettings.EffectiveTenantIdForEditing,
            AzureAdClientId = AuthenticationSettings.EffectiveClientIdForEditing,
            RequiredRoleUser = AuthenticationSettings.EffectiveRequiredRoleUserForEditing,
            RequiredRoleAdmin = AuthenticationSettings.EffectiveRequiredRoleAdminForEditing,
            LogTokenValidatedEvents = AuthenticationSettings.Current.LogTokenValidatedEvents,
            CashAccounts = Store.Organisation.Settings.CashAccounts.Select(account => new CashAccountDraft
            {
                Id = account.Id,
                Name = account.Name,
                AccountType = account.AccountType,
                OpeningBalance = account.OpeningBalance,
                IsActive = account.IsActive,
                ShowOnDashboard = account.ShowOnDashboard,
                ChartColor = account.ChartColor
            }).ToList()
        };
    }

    private void AddAccountDraft()
    {
        settingsDraft.CashAccounts.Add(new CashAccountDraft
        {
            Name = "New Pot",
            AccountType = CashAccountType.OtherPot,
            IsActive = true,
            ShowOnDashboard = true,
            ChartColor = "#03c3ec"
        });
    }

    private void RemoveAccountDraft(CashAccountDraft account)
    {
        // The list is never emptied by this method: removing the last remaining account does
        // nothing.
        if (settingsDraft.CashAccounts.Count > 1)
        {
            settingsDraft.CashAccounts.Remove(account);
        }
    }

    private void AddDistributionDraft()
    {
        // Director drawings and dividend components get a cross-profile transfer by default when
        // any target exists. All other components get a local percentage split.
        var crossProfileTarget = DefaultCrossProfileDistributionTarget();
        if (crossProfileTarget is not null)
        {
            // The transfer is a fixed amount equal to the whole component amount. Its label uses
            // the same "Organisation / Account / Scenario" form that ToPaymentDistribution writes.
            componentDraft.Distributions.Add(new DistributionDraft
            {
                Name = "Personal transfer",
                AccountName = $"{crossProfileTarget.OrganisationName} / {crossProfileTarget.AccountName} / {crossProfileTarget.ScenarioName}",
                TargetKey = ExternalDistributionTargetKey(crossProfileTarget.OrganisationId, crossProfileTarget.ScenarioId, crossProfileTarget.AccountId),
                DistributionType = DistributionType.FixedAmount,
                Value = componentDraft.Amount
            });
            return;
        }

        // Prefers an active non-business account other than the component's own account, then any
        // other active account, then the first active account. The literal "Savings Pot" is used
        // only when no accounts are active.
        var target = ActiveAccounts.FirstOrDefault(a => !IsBusinessOnlyAccountType(a.AccountType) && !a.Name.Equals(componentDraft.AccountName, StringComparison.OrdinalIgnoreCase))?.Name
            ?? ActiveAccounts.FirstOrDefault(a => !a.Name.Equals(componentDraft.AccountName, StringComparison.OrdinalIgnoreCase))?.Name
            ?? ActiveAccounts.FirstOrDefault()?.Name
            ?? "Savings Pot";

        componentDraft.Distributions.Add(new DistributionDraft
        {
            Name = "Pot split",
            AccountName = target,
            TargetKey = LocalDistributionTargetKey(ActiveAccounts.FirstOrDefault(account => account.Name.Equals(target, StringComparison.OrdinalIgnoreCase))?.Id ?? Guid.Empty),
            DistributionType = DistributionType.Percentage,
            Value = 10m
        });
    }

    /// <summary>
    /// Returns null unless the category is a director or dividend category, or when there are no
    /// targets at all.
    /// </summary>
    private CrossProfileTransferTarget? DefaultCrossProfileDistributionTarget()
    {
        if (!IsDirectorOrDividendCategory(componentDraft.Category))
        {
            return null;
        }

        // Sorting a boolean in descending order puts true first. Baseline scenarios come first,
        // then accounts whose name contains "Current", then names in alphabetical order.
        return CrossProfileTransferTargets
            .OrderByDescending(target => target.IsBaselineScenario)
            .ThenByDescending(target => target.AccountName.Contains("Current", StringComparison.OrdinalIgnoreCase))
            .ThenBy(target => target.OrganisationName)
            .ThenBy(target => target.AccountName)
            .FirstOrDefault();
    }

    private void RemoveDistributionDraft(DistributionDraft distribution)
    {
        componentDraft.Distributions.Remove(distribution);
    }

    /// <summary>
    /// Drops drafts with a blank key or a value of zero or below, then drops any whose key no
    /// longer resolves, such as a key for an account that has been deactivated.
    /// </summary>
    private List<PaymentDistribution> ComponentDistributions()
    {
        return componentDraft.Distributions
            .Where(distribution => !string.IsNullOrWhiteSpace(distribution.TargetKey) && distribution.Value > 0)
            .Select(ToPaymentDistribution)
            .Where(distribution => distribution is not null)
            .Select(distribution => distribution!)
            .ToList();
    }

    /// <summary>
    /// Only distributions with a target organisation count. Each one is resolved through its key,
    /// and targets that cannot be found are left out. The message starts with a space so it can be
    /// appended to another message, and the date prints like "05 Mar 2025".
    /// </summary>
    private string CrossProfileTransferSaveMessage(IEnumerable<PaymentDistribution> distributions, DateOnly paymentDate)
    {
        var profileNames = distributions
            .Where(distribution => distribution.TargetOrganisationId.HasValue)
            .Select(distribution => CrossProfileTransferTargetFromKey(DistributionTargetKey(distribution)))
            .Where(target => target is not null)
            .Select(target => target!.OrganisationName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return profileNames.Count == 0
            ? string.Empty
            : $" Cross-profile transfer generated for {string.Join(", ", profileNames)} on {paymentDate:dd MMM yyyy}.";
    }

    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits with no colons, so the key splits into
    /// exactly two parts. Guid.Empty yields an empty key, which means no target.
    /// </summary>
    private static string LocalDistributionTargetKey(Guid accountId) =>
        accountId == Guid.Empty ? string.Empty : $"local:{accountId:N}";

    /// <summary>
    /// Produces the six-part form that CrossProfileTransferTargetFromKey parses first.
    /// </summary>
    private static string ExternalDistributionTargetKey(Guid profileId, Guid scenarioId, Guid accountId) =>
        $"profile:{profileId:N}:scenario:{scenarioId:N}:account:{accountId:N}";

    /// <summary>
    /// Works in the opposite direction from ToPaymentDistribution, turning a saved distribution
    /// back into a draft key. External targets are tried first, then a local account, and the
    /// result is an empty key if neither matches.
    /// </summary>
    private string DistributionTargetKey(PaymentDistribution distribution)
    {
        if (TryResolveExternalDistributionTarget(distribution, out var target))
        {
            return ExternalDistributionTargetKey(target!.OrganisationId, target.ScenarioId, target.AccountId);
        }

        // When a TargetAccountId is present, only that id is matched and the name is not tried. A
        // distribution whose account is no longer active therefore gets an empty key.
        var localAccount = distribution.TargetAccountId is { } localAccountId
            ? ActiveAccounts.FirstOrDefault(account => account.Id == localAccountId)
            : ActiveAccounts.FirstOrDefault(account => account.Name.Equals(distribution.AccountName, StringComparison.OrdinalIgnoreCase));

        return localAccount is null ? string.Empty : LocalDistributionTargetKey(localAccount.Id);
    }

    private bool TryResolveExternalDistributionTarget(PaymentDistribution distribution, out CrossProfileTransferTarget? target)
    {
        target = null;
        // With a profile id, the exact account and scenario pair wins first. After that comes the
        // same account in the baseline scenario, then the same account in any scenario.
        if (distribution.TargetOrganisationId is { } profileId)
        {
            var candidates = CrossProfileTransferTargets.Where(item => item.OrganisationId == profileId).ToList();
            target = candidates.FirstOrDefault(item =>
                         item.AccountId == distribution.TargetAccountId &&
                         item.ScenarioId == distribution.TargetScenarioId) ??
                     candidates.FirstOrDefault(item =>
                         item.AccountId == distribution.TargetAccountId &&
                         item.IsBaselineScenario) ??
                     candidates.FirstOrDefault(item => item.AccountId == distribution.TargetAccountId);
        }

        // Falls back to matching the display name in any of the formats this page or older saved
        // data may hold, so distributions without IDs can still resolve. The bare account-name
        // form matches the first target with that name, which may be in any profile, so a
        // distribution with no profile that names one of this profile's own accounts stays local.
        var namesLocalAccount = distribution.TargetOrganisationId is null && ActiveAccounts.Any(account =>
            account.Id == distribution.TargetAccountId || account.Name.Equals(distribution.AccountName, StringComparison.OrdinalIgnoreCase));
        // The name match runs only when id matching found nothing. It is skipped for a
        // distribution with no profile that names a local account.
        if (target is null && !namesLocalAccount)
        {
            target = CrossProfileTransferTargets.FirstOrDefault(item =>
                distribution.AccountName.Equals($"{item.AccountName} / {item.OrganisationName} / {item.ScenarioName}", StringComparison.OrdinalIgnoreCase) ||
                distribution.AccountName.Equals($"{item.OrganisationName} / {item.AccountName} / {item.ScenarioName}", StringComparison.OrdinalIgnoreCase) ||
                distribution.AccountName.Equals($"{item.OrganisationName} / {item.AccountName}", StringComparison.OrdinalIgnoreCase) ||
                distribution.AccountName.Equals(item.AccountName, StringComparison.OrdinalIgnoreCase));
        }

        return target is not null;
    }

    /// <summary>
    /// True for any key of four or more parts starting with "profile", which covers both the
    /// four-part and six-part forms. The GUIDs in the key are not checked.
    /// </summary>
    private bool IsExternalDistribution(DistributionDraft distribution)
    {
        var parts = distribution.TargetKey.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 4 && parts[0].Equals("profile", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for local keys, malformed keys and keys whose target is not in
    /// CrossProfileTransferTargets.
    /// </summary>
    private CrossProfileTransferTarget? CrossProfileTransferTargetFromKey(string key)
    {
        var parts = key.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 6 &&
            parts[0].Equals("profile", StringComparison.OrdinalIgnoreCase) &&
            parts[2].Equals("scenario", StringComparison.OrdinalIgnoreCase) &&
            parts[4].Equals("account", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(parts[1], out var profileId) &&
            Guid.TryParse(parts[3], out var scenarioId) &&
            Guid.TryParse(parts[5], out var accountId))
        {
            return CrossProfileTransferTargets.FirstOrDefault(item =>
                item.OrganisationId == profileId &&
                item.ScenarioId == scenarioId &&
                item.AccountId == accountId);
        }

        // A key with no scenario part resolves to the account's baseline scenario when there is
        // one, and otherwise to the first scenario that has that account.
        if (parts.Length == 4 &&
            parts[0].Equals("profile", StringComparison.OrdinalIgnoreCase) &&
            parts[2].Equals("account", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(parts[1], out profileId) &&
            Guid.TryParse(parts[3], out accountId))
        {
            return CrossProfileTransferTargets.FirstOrDefault(item =>
                       item.OrganisationId == profileId &&
                       item.AccountId == accountId &&
                       item.IsBaselineScenario) ??
                   CrossProfileTransferTargets.FirstOrDefault(item =>
                       item.OrganisationId == profileId &&
                       item.AccountId == accountId);
        }

        return null;
    }

    /// <summary>
    /// Returns null when the key names an inactive or unknown account or an unknown external
    /// target. ComponentDistributions relies on this to filter drafts out.
    /// </summary>
    private PaymentDistribution? ToPaymentDistribution(DistributionDraft draft)
    {
        var parts = draft.TargetKey.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2 &&
            parts[0].Equals("local", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(parts[1], out var localAccountId))
        {
            // The account name is taken from the current account, not from the draft, so a renamed
            // account is saved under its new name.
            var account = ActiveAccounts.FirstOrDefault(item => item.Id == localAccountId);
            // Local distributions leave TargetOrganisationId unset and turn cascading off.
            // IsLocalDistributionTo and CrossProfileTransferSaveMessage tell local from external
            // by that unset id.
            return account is null ? null : new PaymentDistribution
            {
                Id = draft.Id,
                Name = draft.Name,
                AccountName = account.Name,
                TargetAccountId = account.Id,
                TargetScenarioId = null,
                CascadeToTargetScenarioClones = false,
                DistributionType = draft.DistributionType,
                Value = draft.Value
            };
        }

        var externalTarget = CrossProfileTransferTargetFromKey(draft.TargetKey);
        // The external label is rebuilt from the current target names, and the draft's cascade
        // setting is kept.
        return externalTarget is null ? null : new PaymentDistribution
        {
            Id = draft.Id,
            Name = draft.Name,
            AccountName = $"{externalTarget.OrganisationName} / {externalTarget.AccountName} / {externalTarget.ScenarioName}",
            TargetOrganisationId = externalTarget.OrganisationId,
            TargetAccountId = externalTarget.AccountId,
            TargetScenarioId = externalTarget.ScenarioId,
            CascadeToTargetScenarioClones = draft.CascadeToTargetScenarioClones,
            DistributionType = draft.DistributionType,
            Value = draft.Value
        };
    }

    /// <summary>
    /// Shows the name the key currently resolves to, and falls back to the draft's stored name when
    /// the key no longer resolves.
    /// </summary>
    private string DistributionAccountName(DistributionDraft draft)
    {
        var distribution = ToPaymentDistribution(draft);
        return distribution?.AccountName ?? draft.AccountName;
    }

    /// <summary>
    /// True only when the draft resolves to a local account whose current name matches, compared
    /// without regard to case.
    /// </summary>
    private bool IsLocalDistributionTo(DistributionDraft draft, string accountName)
    {
        var distribution = ToPaymentDistribution(draft);
        return distribution is not null &&
               !distribution.TargetOrganisationId.HasValue &&
               distribution.AccountName.Equals(accountName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The header has eight columns, and each row writes its date as yyyy-MM-dd. Bucket is written
    /// without quotes, so a bucket value containing a comma would shift the columns.
    /// </summary>
    private string BuildCsv()
    {
        var lines = new List<string> { "Date,Name / Description,Account / Pot,Category,Bucket,Cash In,Cash Out,Closing Balance" };
        // Splits the signed amount into separate in and out columns, both non-negative; for
        // example -250 writes 0 in Cash In and 250 in Cash Out. Only text fields are quoted;
        // numbers are written in the invariant culture, so a decimal comma never adds a column.
        lines.AddRange(CashFlowRows.Select(row => string.Join(',', row.Date.ToString("yyyy-MM-dd"), Csv(row.Description), Csv(row.AccountName), Csv(row.Category), row.Bucket,
            (row.Amount > 0 ? row.Amount : 0).ToString(CultureInfo.InvariantCulture), (row.Amount < 0 ? Math.Abs(row.Amount) : 0).ToString(CultureInfo.InvariantCulture), row.ClosingBalance.ToString(CultureInfo.InvariantCulture))));
        // Lines are joined with Environment.NewLine, so the line ending depends on the host, and
        // the text has no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it. For example, He said "hi"
    /// becomes "He said ""hi""", which keeps commas and quotes inside one field.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
