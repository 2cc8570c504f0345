/*
 * Keeps the store's in-memory plans, scenarios, results and organisation settings consistent, and
 * carries component changes from a scenario to its clones. Clone links are found from scenario
 * descriptions, searched breadth-first so clones of clones also get updates, and each updated
 * clone is audited and recalculated. Cross-profile transfers are marked by tag strings compared
 * case-insensitively, and a tag swap turns a generated transfer into one the user owns. Several
 * helpers deduplicate Plans and Scenarios by id, rebuild per-plan scenario counts and choose an
 * active scenario, and callers run the deduplication before counting or choosing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DailyForecast.Domain;
using MongoDB.Bson;
using MongoDB.Driver;
using DailyForecast.Application;
using DailyForecast.Engine;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace DailyForecast.Infrastructure;

public sealed partial class ForecastWorkspaceStore
{
    /// <summary>
    /// A percentage split is taken of the source's absolute amount; a fixed split uses its own
    /// value. Both are rounded to two places with the default banker's rounding. Only a negative
    /// source caps the split at its size: 10% of -250 gives 25.00, a fixed 300 against -200 gives
    /// 200, and a fixed 300 against +100 stays 300.
    /// </summary>
    private static decimal DistributionAmount(PaymentDistribution distribution, decimal sourceAmount)
    {
        decimal splitAmount = ((distribution.DistributionType == DistributionType.Percentage) ? Math.Round(Math.Abs(sourceAmount) * distribution.Value / 100m, 2) : Math.Round(distribution.Value, 2));
        if (!(sourceAmount < 0m))
        {
            return splitAmount;
        }
        return Math.Min(splitAmount, Math.Abs(sourceAmount));
    }

    /// <summary>
    /// Ids use the "N" format (32 hex digits, no hyphens), and the trailing colon lets a
    /// source-specific suffix be appended after the prefix.
    /// </summary>
    private static string CrossProfileTagPrefix(Guid sourceOrganisationId, Guid sourceScenarioId)
    {
        return $"cross-profile:{sourceOrganisationId:N}:{sourceScenarioId:N}:";
    }

    private static string CrossProfileSourceComponentTag(Guid sourceComponentId)
    {
        return $"source-component:{sourceComponentId:N}";
    }

    private static string CrossProfileSourceDistributionTag(Guid sourceDistributionId)
    {
        return $"source-distribution:{sourceDistributionId:N}";
    }

    private static bool IsGeneratedCrossProfileTransfer(ForecastComponent component)
    {
        return component.Tags.Contains("cross-profile-transfer", StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsUserManagedCrossProfileTransfer(ForecastComponent component)
    {
        return component.Tags.Contains("cross-profile-user-managed", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Has an effect only on components still tagged as generated, so a second call does nothing.
    /// The generated tag is removed, the user-managed tag is added once (Distinct ignores case),
    /// and a note is set or extended.
    /// </summary>
    private static void MarkCrossProfileTransferAsUserManaged(ForecastComponent component)
    {
        if (IsGeneratedCrossProfileTransfer(component))
        {
            component.Tags = component.Tags
                .Where(tag => !tag.Equals("cross-profile-transfer", StringComparison.OrdinalIgnoreCase))
                .Append("cross-profile-user-managed")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            component.Notes = string.IsNullOrWhiteSpace(component.Notes)
                ? "Received from another profile and edited independently."
                : component.Notes + " Edited independently.";
        }
    }

    /// <summary>
    /// The component and distribution tags are checked separately, so a match needs both on the
    /// same component, in any order and in any letter case.
    /// </summary>
    private static bool HasCrossProfileSourcePair(ForecastComponent component, Guid sourceComponentId, Guid sourceDistributionId)
    {
        return component.Tags.Any(tag => tag.Equals(CrossProfileSourceComponentTag(sourceComponentId), StringComparison.OrdinalIgnoreCase))
            && component.Tags.Any(tag => tag.Equals(CrossProfileSourceDistributionTag(sourceDistributionId), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null only when there is nothing to target. A non-baseline source first looks for a
    /// target of the same name, ignoring case. A baseline source skips the name match and goes
    /// straight to the first baseline target. If no target is a baseline, the first target in the
    /// list is used.
    /// </summary>
    private static ForecastScenario? ResolveCrossProfileTargetScenario(ForecastScenario sourceScenario, IReadOnlyList<ForecastScenario> targetScenarios)
    {
        if (targetScenarios.Count == 0)
        {
            return null;
        }

        if (!sourceScenario.IsBaseline)
        {
            ForecastScenario? exactMatch = targetScenarios.FirstOrDefault(item => item.Name.Equals(sourceScenario.Name, StringComparison.OrdinalIgnoreCase));
            if (exactMatch is not null)
            {
                return exactMatch;
            }
        }

        return targetScenarios.FirstOrDefault(item => item.IsBaseline)
            ?? targetScenarios.First();
    }


    /// <summary>
    /// Clones get a copy of the component, not the source instance. The copy replaces the match at
    /// the same index, so component order is kept. Each clone is audited and recalculated in turn
    /// before the next one.
    /// </summary>
    private async Task PropagateComponentUpdateToClonesAsync(ForecastScenario sourceScenario, ComponentSignature originalSignature, ForecastComponent updatedComponent)
    {
        List<ForecastScenario> cloneScenarios = CloneDescendantsOf(sourceScenario);
        foreach (ForecastScenario cloneScenario in cloneScenarios)
        {
            // Matching by id comes first. The signature taken before the edit is a fallback for
            // clone copies whose ids differ from the source's.
            ForecastComponent? targetComponent = cloneScenario.Components.FirstOrDefault(component => component.Id == updatedComponent.Id)
                ?? cloneScenario.Components.FirstOrDefault(component => ComponentSignature.From(component) == originalSignature);
            if (targetComponent is null)
            {
                continue;
            }

            int index = cloneScenario.Components.IndexOf(targetComponent);
            ForecastComponent propagatedComponent = CloneComponentForPropagation(updatedComponent);
            cloneScenario.Components[index] = propagatedComponent;
            await AppendAuditEntryAsync(cloneScenario, propagatedComponent, "Updated", "Updated regular payment by cascade from source scenario");
            await RecalculateScenarioAsync(cloneScenario);
        }
    }

    /// <summary>
    /// Matching here is by id only. A clone that already holds the id has it replaced and audited
    /// as an update. Otherwise a copy is appended and audited as a creation. Either way the clone
    /// is recalculated.
    /// </summary>
    private async Task PropagateComponentAddToClonesAsync(ForecastScenario sourceScenario, ForecastComponent addedComponent)
    {
        List<ForecastScenario> cloneScenarios = CloneDescendantsOf(sourceScenario);
        foreach (ForecastScenario cloneScenario in cloneScenarios)
        {
            ForecastComponent? existing = cloneScenario.Components.FirstOrDefault(component => component.Id == addedComponent.Id);
            if (existing is not null)
            {
                ForecastComponent propagatedComponent = CloneComponentForPropagation(addedComponent);
                cloneScenario.Components[cloneScenario.Components.IndexOf(existing)] = propagatedComponent;
                await AppendAuditEntryAsync(cloneScenario, propagatedComponent, "Updated", "Updated regular payment by cascade from source scenario");
            }
            else
            {
                ForecastComponent propagatedComponent = CloneComponentForPropagation(addedComponent);
                cloneScenario.Components.Add(propagatedComponent);
                await AppendAuditEntryAsync(cloneScenario, propagatedComponent, "Created", "Created regular payment by cascade from source scenario");
            }
            await RecalculateScenarioAsync(cloneScenario);
        }
    }

    private List<ForecastScenario> CloneDescendantsOf(ForecastScenario sourceScenario)
    {
        return CloneDescendantsOf(sourceScenario, Scenarios);
    }

    /// <summary>
    /// Breadth-first walk over "clone of" links. Given A, B described as "Clone of A" and C as
    /// "Clone of B", the result for A is [B, C]. The visited set starts with the source, so the
    /// source is never returned, and a cycle of descriptions cannot loop or add a scenario twice.
    /// </summary>
    private static List<ForecastScenario> CloneDescendantsOf(ForecastScenario sourceScenario, IEnumerable<ForecastScenario> candidateScenarios)
    {
        List<ForecastScenario> descendants = [];
        HashSet<Guid> visited = [sourceScenario.Id];
        Queue<ForecastScenario> queue = new();
        // The candidates are materialised once, so a lazy sequence is enumerated only a single
        // time, however many levels the walk goes through.
        List<ForecastScenario> candidates = candidateScenarios.ToList();
        queue.Enqueue(sourceScenario);

        while (queue.Count > 0)
        {
            ForecastScenario parent = queue.Dequeue();
            foreach (ForecastScenario scenario in candidates.Where(scenario => !visited.Contains(scenario.Id) && IsCloneOf(scenario, parent)))
            {
                visited.Add(scenario.Id);
                descendants.Add(scenario);
                queue.Enqueue(scenario);
            }
        }

        return descendants;
    }

    private static bool IsCloneOf(ForecastScenario scenario, ForecastScenario sourceScenario)
    {
        // The link comes only from the description text. Renaming a scenario or editing a
        // description breaks or creates links. The pattern also matches longer descriptions, but
        // not other names that begin with the source name (the name may not run on into a word).
        return scenario.Description.Equals("Clone of " + sourceScenario.Name, StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(scenario.Description, Regex.Escape("Clone of " + sourceScenario.Name) + @"(?!\w| \w)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The clone takes its dates and opening balance from the target plan, not the source. It
    /// starts unlocked and marked Dirty.
    /// </summary>
    private ForecastScenario CloneScenarioForPlan(ForecastScenario source, ForecastPlan targetPlan)
    {
        // OrganisationId comes from the current organisation, not from the source. Assumptions are
        // copied field by field into a new object.
        return new ForecastScenario
        {
            OrganisationId = Organisation.Id,
            ForecastPlanId = targetPlan.Id,
            Name = source.Name,
            Description = source.Description,
            IsBaseline = source.IsBaseline,
            IsLocked = false,
            StartDate = targetPlan.StartDate,
            EndDate = targetPlan.EndDate,
            OpeningBankBalance = targetPlan.OpeningBankBalance,
            Components = source.Components.Select(CloneComponentForPropagation).ToList(),
            Assumptions = new ForecastAssumptions
            {
                LowCashThreshold = source.Assumptions.LowCashThreshold,
                RunwayWarningDays = source.Assumptions.RunwayWarningDays,
                ReserveVat = source.Assumptions.ReserveVat,
                ReserveCorporationTax = source.Assumptions.ReserveCorporationTax
            },
            RecalculationStatus = RecalculationStatus.Dirty
        };
    }


    /// <summary>
    /// Only scenarios with no entry in Results are recalculated; scenarios that already have an
    /// entry are left alone. The count for the current plan is reset to the deduplicated number
    /// first.
    /// </summary>
    private async Task RecalculateMissingResultsAsync()
    {
        // Drop any in-memory duplicate first; Results is keyed by scenario id.
        DeduplicateScenarios();
        ScenarioCounts[Plan.Id] = Scenarios.Count;
        foreach (ForecastScenario scenario in Scenarios)
        {
            if (!Results.ContainsKey(scenario.Id))
            {
                await RecalculateScenarioAsync(scenario);
            }
        }
    }

    /// <summary>
    /// Counts only non-archived scenarios of this organisation whose plan is in Plans; scenarios of
    /// other plans are ignored. Duplicate ids count once, and known plans with no scenarios get 0.
    /// With no plans the dictionary stays empty and no query runs.
    /// </summary>
    private async Task RefreshScenarioCountsAsync()
    {
        ScenarioCounts.Clear();
        HashSet<Guid> planIds = Plans.Select(plan => plan.Id).ToHashSet();
        if (planIds.Count == 0)
        {
            return;
        }

        IReadOnlyList<ForecastScenario> counted = await _scenarios.GetAsync(scenario => scenario.OrganisationId == Organisation.Id && scenario.ArchivedAt == null);
        foreach (IGrouping<Guid, ForecastScenario> group in counted.Where(scenario => planIds.Contains(scenario.ForecastPlanId)).GroupBy(scenario => scenario.ForecastPlanId))
        {
            ScenarioCounts[group.Key] = DistinctById(group).Count;
        }

        foreach (Guid planId in planIds.Where(planId => !ScenarioCounts.ContainsKey(planId)))
        {
            ScenarioCounts[planId] = 0;
        }
    }

    /// <summary>
    /// If any scenario exists, only the active scenario is checked. Otherwise a stored baseline is
    /// created, counted for the current plan and calculated before one is chosen as active.
    /// </summary>
    private async Task EnsureScenarioSetAsync()
    {
        DeduplicateScenarios();
        if (Scenarios.Count > 0)
        {
            EnsureActiveScenario();
            return;
        }

        ForecastScenario baseline = CreateBaselineScenario("Base Forecast", "Baseline scenario.");
        Scenarios.Add(await _scenarios.UpsertAsync(baseline));
        ScenarioCounts[Plan.Id] = Scenarios.Count;
        await RecalculateScenarioAsync(baseline);
        EnsureActiveScenario();
    }

    /// <summary>
    /// The plan passed in is changed in place so that the engine sees the organisation's current
    /// tax, financial-year and account settings.
    /// </summary>
    private Task<ForecastResult> CalculateAsync(ForecastPlan plan, ForecastScenario scenario)
    {
        ConfigurePlanForOrganisation(plan, Organisation);
        return _engine.CalculateAsync(plan, scenario);
    }

    private static void ConfigurePlanForOrganisation(ForecastPlan plan, Organisation organisation)
    {
        plan.ProfileType = organisation.ProfileType;
        plan.DefaultVatRate = organisation.Settings.DefaultVatRate;
        plan.CorporationTaxRate = organisation.Settings.CorporationTaxRate;
        plan.VatQuarterStartMonth = organisation.Settings.VatQuarterStartMonth;
        plan.AutomaticallyDeductVatPayments = organisation.Settings.AutomaticallyDeductVatPayments;
        plan.VatPaymentMonthsAfterQuarterEnd = organisation.Settings.VatPaymentMonthsAfterQuarterEnd;
        plan.VatPaymentDayOfMonth = organisation.Settings.VatPaymentDayOfMonth;
        plan.FinancialYearStartMonth = organisation.Settings.FinancialYearStartMonth;
        plan.FinancialYearStartDay = organisation.Settings.FinancialYearStartDay;
        plan.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount;
        // Each call builds new CashAccount objects, so the plan's accounts are copies and not the
        // settings' own instances.
        plan.CashAccounts = organisation.Settings.CashAccounts.Select(account => new CashAccount
        {
            Id = account.Id,
            Name = account.Name,
            AccountType = account.AccountType,
            OpeningBalance = account.OpeningBalance,
            IsActive = account.IsActive,
            ShowOnDashboard = account.ShowOnDashboard,
            ChartColor = account.ChartColor
        }).ToList();
    }

    /// <summary>
    /// Order of preference: the current id if it still exists, then the last active id stored in
    /// settings, then the first baseline, then the first scenario. With no scenarios the id becomes
    /// Guid.Empty.
    /// </summary>
    private void EnsureActiveScenario()
    {
        DeduplicateScenarios();
        if (Scenarios.Count == 0)
        {
            ActiveScenarioId = Guid.Empty;
            return;
        }

        if (ActiveScenarioId == Guid.Empty || Scenarios.All(scenario => scenario.Id != ActiveScenarioId))
        {
            Guid? lastScenarioId = Organisation.Settings.LastActiveScenarioId;
            if (lastScenarioId.HasValue && Scenarios.Any(scenario => scenario.Id == lastScenarioId))
            {
                ActiveScenarioId = lastScenarioId.Value;
            }
            else
            {
                ForecastScenario? baseline = Scenarios.FirstOrDefault(scenario => scenario.IsBaseline);
                ActiveScenarioId = baseline?.Id ?? Scenarios[0].Id;
            }
        }
    }

    /// <summary>
    /// Overwrites every scenario's opening balance with the current plan's balance, including
    /// values set from the main bank account when the scenario was created.
    /// </summary>
    private void SyncScenarioOpeningBalances()
    {
        foreach (ForecastScenario scenario in Scenarios)
        {
            scenario.OpeningBankBalance = Plan.OpeningBankBalance;
        }
    }

    /// <summary>
    /// The list is cleared and refilled in place, so code that holds a reference to Plans sees the
    /// deduplicated contents.
    /// </summary>
    private void DeduplicatePlans()
    {
        List<ForecastPlan> distinctPlans = DistinctById(Plans);
        Plans.Clear();
        Plans.AddRange(distinctPlans);
    }

    /// <summary>
    /// Results entries whose scenario id is no longer present are removed as well, so Results never
    /// keeps keys for scenarios that are gone.
    /// </summary>
    private void DeduplicateScenarios()
    {
        List<ForecastScenario> distinctScenarios = DistinctById(Scenarios);
        Scenarios.Clear();
        Scenarios.AddRange(distinctScenarios);
        HashSet<Guid> validScenarioIds = Scenarios.Select(scenario => scenario.Id).ToHashSet();
        foreach (Guid key in Results.Keys.Where(key => !validScenarioIds.Contains(key)).ToList())
        {
            Results.Remove(key);
        }
    }

    /// <summary>
    /// For "Budget" this tries "Budget copy", then "Budget copy 2", "Budget copy 3" and so on,
    /// until no plan has that name, ignoring case.
    /// </summary>
    private string UniquePlanCopyName(string sourceName)
    {
        string baseName = sourceName + " copy";
        string name = baseName;
        int suffix = 2;
        while (Plans.Any(plan => plan.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{baseName} {suffix}";
            suffix++;
        }

        return name;
    }

    /// <summary>
    /// Of the documents sharing an id, the one with the latest UpdatedAt is kept; on a tie the
    /// earliest in input order wins, because the sort is stable. The survivors are then ordered by
    /// CreatedAt, oldest first.
    /// </summary>
    private static List<TDocument> DistinctById<TDocument>(IEnumerable<TDocument> documents) where TDocument : Document
    {
        return documents
            .GroupBy(document => document.Id)
            .Select(group => group.OrderByDescending(document => document.UpdatedAt).First())
            .OrderBy(document => document.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// The month is forced into 1–12 first. The fixed year passed in is a leap year, so February
    /// allows day 29: month 2 with day 31 gives 29, and month 14 with day 0 gives day 1.
    /// </summary>
    private static int ClampDayForMonth(int month, int day)
    {
        int normalisedMonth = Math.Clamp(month, 1, 12);
        int maximumDay = DateTime.DaysInMonth(2024, normalisedMonth);
        return Math.Clamp(day, 1, maximumDay);
    }

    /// <summary>
    /// Tax defaults are applied first. A null target list is replaced with an empty one before
    /// sanitising, and the account and category sanitisers are given the profile type.
    /// </summary>
    private void EnsureOrganisationDefaults()
    {
        ApplyProfileTaxDefaults();

        Organisation.Settings.AllowedTransferTargetProfileIds ??= new List<Guid>();
        Organisation.Settings.AllowedTransferTargetProfileIds = SanitiseTransferTargetProfileIds(Organisation.Settings.AllowedTransferTargetProfileIds);
        Organisation.Settings.CashAccounts = SanitiseCashAccounts(Organisation.Settings.CashAccounts, Organisation.ProfileType);
        Organisation.Settings.Categories = SanitiseCategories(Organisation.Settings.Categories, Organisation.ProfileType);
    }

    private void ApplyProfileTaxDefaults()
    {
        // Business profiles keep their complete business-facing tax controls. Every other
        // profile has its VAT/CT settings reset so they cannot influence its calculations.
        if (Organisation.ProfileType == ProfileType.Business)
        {
            return;
        }

        Organisation.Settings.VatRegistered = false;
        Organisation.Settings.VatScheme = VatScheme.None;
        Organisation.Settings.DefaultVatRate = 0m;
        Organisation.Settings.CorporationTaxRate = 0m;
        Organisation.Settings.VatQuarterStartMonth = 1;
        Organisation.Settings.AutomaticallyDeductVatPayments = false;
        Organisation.Settings.VatPaymentMonthsAfterQuarterEnd = 2;
        Organisation.Settings.VatPaymentDayOfMonth = 7;
        Organisation.Settings.FinancialYearStartMonth = 4;
        Organisation.Settings.FinancialYearStartDay = 1;
    }

    /// <summary>
    /// Only Personal profiles get explicit values. Every other profile type gets the
    /// OrganisationSettings defaults unchanged. Of the personal accounts, the pension one is the
    /// only one not set to ShowOnDashboard.
    /// </summary>
    private static OrganisationSettings CreateSettingsForProfile(ProfileType profileType)
    {
        OrganisationSettings settings = new();
        if (profileType == ProfileType.Personal)
        {
            settings.VatRegistered = false;
            settings.VatScheme = VatScheme.None;
            settings.DefaultVatRate = 0m;
            settings.CorporationTaxRate = 0m;
            settings.Categories = PersonalDefaultCategories();
            settings.CashAccounts = new List<CashAccount>
            {
                new() { Name = "Main Current Account", AccountType = CashAccountType.BankAccount, ShowOnDashboard = true, ChartColor = "#696cff" },
                new() { Name = "Savings Pot", AccountType = CashAccountType.SavingsPot, ShowOnDashboard = true, ChartColor = "#ff9f43" },
                new() { Name = "Credit Card", AccountType = CashAccountType.CreditCard, ShowOnDashboard = true, ChartColor = "#ff6384" },
                new() { Name = "Pension", AccountType = CashAccountType.Pension, ChartColor = "#71dd37" }
            };
        }

        return settings;
    }

    /// <summary>
    /// The plan covers one year from today. Its CashAccounts is the settings list itself, not a
    /// copy, until CalculateAsync replaces it with copies.
    /// </summary>
    private ForecastPlan CreateDefaultPlan()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        return new ForecastPlan
        {
            OrganisationId = Organisation.Id,
            Name = "Daily Cash Forecast",
            Description = "Default forecast plan.",
            StartDate = today,
            EndDate = today.AddYears(1),
            CurrencyCode = Organisation.CurrencyCode,
            OpeningBankBalance = MainBankOpeningBalance(),
            ProfileType = Organisation.ProfileType,
            DefaultVatRate = Organisation.Settings.DefaultVatRate,
            CorporationTaxRate = Organisation.Settings.CorporationTaxRate,
            VatQuarterStartMonth = Organisation.Settings.VatQuarterStartMonth,
            AutomaticallyDeductVatPayments = Organisation.Settings.AutomaticallyDeductVatPayments,
            VatPaymentMonthsAfterQuarterEnd = Organisation.Settings.VatPaymentMonthsAfterQuarterEnd,
            VatPaymentDayOfMonth = Organisation.Settings.VatPaymentDayOfMonth,
            FinancialYearStartMonth = Organisation.Settings.FinancialYearStartMonth,
            FinancialYearStartDay = Organisation.Settings.FinancialYearStartDay,
            AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = Organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount,
            CashAccounts = Organisation.Settings.CashAccounts
        };
    }

    /// <summary>
    /// Dates come from the current Plan, but the opening balance comes from the main bank account.
    /// SyncScenarioOpeningBalances can later replace it with the plan's balance.
    /// </summary>
    private ForecastScenario CreateBaselineScenario(string name, string description)
    {
        return new ForecastScenario
        {
            OrganisationId = Organisation.Id,
            ForecastPlanId = Plan.Id,
            Name = name,
            Description = description,
            IsBaseline = true,
            StartDate = Plan.StartDate,
            EndDate = Plan.EndDate,
            OpeningBankBalance = MainBankOpeningBalance()
        };
    }

    /// <summary>
    /// A non-blank name is trimmed. A blank name falls back to the first active account, and then
    /// to a fixed default name when no account is active.
    /// </summary>
    private string CleanAccountName(string accountName)
    {
        if (!string.IsNullOrWhiteSpace(accountName))
        {
            return accountName.Trim();
        }

        return Organisation.Settings.CashAccounts.FirstOrDefault(account => account.IsActive)?.Name ?? "Main Current Account";
    }

    /// <summary>
    /// A repayment account equal to the source account, ignoring case, is cleared. The source is
    /// cleaned first, so a blank source is compared with the fallback account name. For example, "
    /// Savings Pot " against "savings pot" gives an empty string.
    /// </summary>
    private string CleanRepaymentAccountName(string repaymentAccountName, string sourceAccountName)
    {
        if (string.IsNullOrWhiteSpace(repaymentAccountName))
        {
            return string.Empty;
        }

        string cleanRepaymentAccount = repaymentAccountName.Trim();
        string cleanSourceAccount = CleanAccountName(sourceAccountName);
        return cleanRepaymentAccount.Equals(cleanSourceAccount, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : cleanRepaymentAccount;
    }

    /// <summary>
    /// Gives 0 when there is no main bank account.
    /// </summary>
    private decimal MainBankOpeningBalance()
    {
        return MainBankAccount()?.OpeningBalance ?? 0m;
    }
}
