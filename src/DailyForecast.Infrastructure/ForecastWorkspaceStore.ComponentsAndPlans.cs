/*
 * Edits a forecast's regular payments, one-off events, transfers and per-occurrence adjustments,
 * and also its organisation settings and plans. It works on the store's shared in-memory state:
 * Scenarios, Plans, the current Plan, Organisation, Results and ScenarioCounts. Scenario edits
 * follow one path: find the scenario by id with First, which throws if it is absent, make it
 * active, mutate it, write an audit entry where one applies, then recalculate. Some edits can also
 * be pushed to clone descendants, which are matched by id or else by a signature taken before the
 * change. Settings and plan edits copy organisation values into the plan and its scenarios, then
 * upsert through the organisation, plan, scenario and result repositories.
 */
namespace DailyForecast.Infrastructure;

using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DailyForecast.Application;
using DailyForecast.Domain;
using DailyForecast.Engine;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using MongoDB.Driver;

public sealed partial class ForecastWorkspaceStore
{
    /// <summary>
    /// A change of component type swaps in a freshly built object that keeps the same id. Any other
    /// update edits the existing object in place. Either way the method then audits, recalculates
    /// and, if asked, cascades to clones.
    /// </summary>
    public async Task UpdateComponentAsync(Guid scenarioId, Guid componentId, ForecastComponentType type, string name, decimal amount, DateOnly startDate, DateOnly? endDate, Frequency frequency, string category, CashDirection oneOffDirection, int paymentTermsDays, string accountName = "", decimal startingBalance = 0, PaymentBucket bucket = PaymentBucket.Business, bool reserveVatToPot = false, bool reserveTaxToPot = false, string repaymentAccountName = "", bool stopWhenRepaymentAccountCleared = false, List<PaymentDistribution>? distributions = null, bool updateClonedScenarios = false)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        var component = scenario.Components.First(c => c.Id == componentId);
        // The signature is captured before any field changes. A clone that still holds the old
        // values can then be found even when its component id differs.
        var originalSignature = ComponentSignature.From(component);
        // This is checked on the component as it stood before the edit. A generated cross-profile
        // transfer that the user has edited is then marked as user managed, on either branch.
        var isGeneratedCrossProfileTransfer = IsGeneratedCrossProfileTransfer(component);
        if (component.ComponentType != type)
        {
            var replacement = CreateComponent(type, componentId, name, amount, startDate, endDate, frequency, category, oneOffDirection, paymentTermsDays, accountName, startingBalance, bucket, reserveVatToPot, reserveTaxToPot, repaymentAccountName, stopWhenRepaymentAccountCleared, distributions);
            replacement.Description = component.Description;
            // Type tags are removed and the new type's tags added, while user tags are kept. For
            // example, tags "expense" and "rent" on a component that becomes revenue end up as
            // "rent" plus whatever ComponentTags returns for the revenue type.
            replacement.Tags = [.. component.Tags.Where(tag => tag != "revenue" && tag != "expense" && tag != "one-off"), .. ComponentTags(type)];
            if (isGeneratedCrossProfileTransfer) MarkCrossProfileTransferAsUserManaged(replacement);
            replacement.OccurrenceOverrides = [.. component.OccurrenceOverrides];
            replacement.Enabled = component.Enabled;
            // A new VatTreatment instance is built from the old values, so the replacement does
            // not hold the same VAT object reference as the component it replaces.
            replacement.VatTreatment = new VatTreatment { Applies = component.VatTreatment.Applies, Rate = component.VatTreatment.Rate };
            replacement.Notes = component.Notes;
            // Writing to the same index keeps the component's position in the scenario's list.
            scenario.Components[scenario.Components.IndexOf(component)] = replacement;
            await AppendAuditEntryAsync(scenario, replacement, "Updated", "Updated regular payment");
            await RecalculateScenarioAsync(scenario);
            if (updateClonedScenarios) await PropagateComponentUpdateToClonesAsync(scenario, originalSignature, replacement);
            return;
        }

        component.Name = name.Trim();
        component.Category = category.Trim();
        component.StartDate = startDate;
        // One-off events never keep an end date, whatever the caller passes.
        component.EndDate = component is OneOffEventComponent ? null : endDate;
        component.StartingBalance = startingBalance;
        component.Bucket = bucket;
        component.ReserveVatToPot = reserveVatToPot;
        component.ReserveTaxToPot = reserveTaxToPot;
        // This reads the one-off's current direction before the switch below changes it. The
        // one-off case then recomputes the repayment account from the new direction.
        component.RepaymentAccountName = component is OneOffEventComponent oneOffEvent && oneOffEvent.CashDirection == CashDirection.In ? string.Empty : CleanRepaymentAccountName(repaymentAccountName, accountName);
        // The stop flag is only kept when a repayment account is set. A cleared account always
        // turns it off.
        component.StopWhenRepaymentAccountCleared = !string.IsNullOrWhiteSpace(component.RepaymentAccountName) && stopWhenRepaymentAccountCleared;
        component.Distributions = SanitiseDistributions(distributions);
        if (isGeneratedCrossProfileTransfer) MarkCrossProfileTransferAsUserManaged(component);
        switch (component)
        {
            case RevenueStreamComponent revenue:
                // Revenue streams never carry a repayment link, so the shared assignments above
                // are overwritten here.
                revenue.RepaymentAccountName = string.Empty;
                revenue.StopWhenRepaymentAccountCleared = false;
                revenue.AccountName = CleanAccountName(accountName);
                // Amounts are stored unsigned. For streams the component type gives the cash
                // direction, and for one-offs CashDirection gives it.
                revenue.Amount = Math.Abs(amount);
                revenue.Frequency = frequency;
                // Negative payment terms become zero, so -5 is stored as 0.
                revenue.PaymentTermsDays = Math.Max(0, paymentTermsDays);
                // The payment day comes from the start date. A start of 31 January gives day 31,
                // and how shorter months handle that day is left to the calculation.
                revenue.PaymentDayOfMonth = startDate.Day;
                break;
            case ExpenseStreamComponent expense:
                expense.AccountName = CleanAccountName(accountName);
                expense.Amount = Math.Abs(amount);
                expense.Frequency = frequency;
                expense.SupplierPaymentTermsDays = Math.Max(0, paymentTermsDays);
                expense.PaymentDayOfMonth = startDate.Day;
                break;
            case OneOffEventComponent oneOff:
                oneOff.AccountName = CleanAccountName(accountName);
                oneOff.Amount = Math.Abs(amount);
                oneOff.EventDate = startDate;
                oneOff.CashDirection = oneOffDirection;
                // Only outgoing one-offs can repay an account. An incoming one-off always has the
                // link and the stop flag cleared.
                oneOff.RepaymentAccountName = oneOffDirection == CashDirection.Out ? CleanRepaymentAccountName(repaymentAccountName, accountName) : string.Empty;
                oneOff.StopWhenRepaymentAccountCleared = !string.IsNullOrWhiteSpace(oneOff.RepaymentAccountName) && stopWhenRepaymentAccountCleared;
                break;
        }
        await AppendAuditEntryAsync(scenario, component, "Updated", "Updated regular payment");
        await RecalculateScenarioAsync(scenario);
        if (updateClonedScenarios) await PropagateComponentUpdateToClonesAsync(scenario, originalSignature, component);
    }

    /// <summary>
    /// A transfer is stored as two one-off events on the same date for the same amount: money out
    /// of the source account and money into the target. No audit entry is written for it.
    /// </summary>
    public async Task AddTransferAsync(Guid scenarioId, string description, DateOnly date, decimal amount, string fromAccountName, string toAccountName, string notes)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        // The "N" format gives 32 hex digits with no hyphens. The shared tag "transfer:<id>" is
        // what ties the pair together for deletion.
        var transferId = Guid.NewGuid().ToString("N");
        // A blank description falls back to "Internal transfer", which gives names such as
        // "Internal transfer from Current".
        var cleanDescription = string.IsNullOrWhiteSpace(description) ? "Internal transfer" : description.Trim();
        var cleanFrom = CleanAccountName(fromAccountName);
        var cleanTo = CleanAccountName(toAccountName);
        scenario.Components.Add(new OneOffEventComponent
        {
            Name = $"{cleanDescription} from {cleanFrom}",
            Description = cleanDescription,
            Category = "Transfer",
            StartDate = date,
            EventDate = date,
            Amount = Math.Abs(amount),
            CashDirection = CashDirection.Out,
            AccountName = cleanFrom,
            Notes = notes.Trim(),
            Tags = ["transfer", $"transfer:{transferId}"],
        });
        scenario.Components.Add(new OneOffEventComponent
        {
            Name = $"{cleanDescription} to {cleanTo}",
            Description = cleanDescription,
            Category = "Transfer",
            StartDate = date,
            EventDate = date,
            Amount = Math.Abs(amount),
            CashDirection = CashDirection.In,
            AccountName = cleanTo,
            Notes = notes.Trim(),
            Tags = ["transfer", $"transfer:{transferId}"],
        });
        await RecalculateScenarioAsync(scenario);
    }

    public async Task DeleteTransferAsync(Guid scenarioId, string transferTag)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        // Every component whose tags include the given value is removed. Passing the pair's
        // "transfer:<id>" tag removes just that transfer, while the plain "transfer" tag would
        // match every transfer in the scenario.
        scenario.Components.RemoveAll(component => component.Tags.Contains(transferTag));
        await RecalculateScenarioAsync(scenario);
    }

    /// <summary>
    /// An unknown component id is silently ignored here, unlike the update methods, where First
    /// throws.
    /// </summary>
    public async Task DeleteComponentAsync(Guid scenarioId, Guid componentId, bool updateClonedScenarios = false)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        var component = scenario.Components.FirstOrDefault(item => item.Id == componentId);
        if (component is null) return;
        var originalSignature = ComponentSignature.From(component);
        // The audit entry is written while the component is still in the scenario, before it is
        // removed.
        await AppendAuditEntryAsync(scenario, component, "Deleted", "Deleted regular payment");
        scenario.Components.Remove(component);
        await RecalculateScenarioAsync(scenario);
        if (!updateClonedScenarios) return;
        foreach (var cloneScenario in CloneDescendantsOf(scenario))
        {
            // Matching by id comes first; the signature captured before deletion is the fallback.
            // A clone with no match is skipped. Each matched clone gets its own audit entry and
            // recalculation.
            var cloneComponent = cloneScenario.Components.FirstOrDefault(item => item.Id == componentId)
                ?? cloneScenario.Components.FirstOrDefault(item => ComponentSignature.From(item) == originalSignature);
            if (cloneComponent is null) continue;
            await AppendAuditEntryAsync(cloneScenario, cloneComponent, "Deleted", "Deleted regular payment by cascade from source scenario");
            cloneScenario.Components.Remove(cloneComponent);
            await RecalculateScenarioAsync(cloneScenario);
        }
    }

    /// <summary>
    /// This is a shortcut for changing only the amount: the original and adjusted dates are the
    /// same, and clones are never updated.
    /// </summary>
    public Task UpdateOccurrenceAmountAsync(Guid scenarioId, Guid componentId, DateOnly date, decimal amount, bool applyToFuture) => UpdateOccurrenceAsync(scenarioId, componentId, date, date, amount, applyToFuture, updateClonedScenarios: false);

    public async Task UpdateOccurrenceAsync(Guid scenarioId, Guid componentId, DateOnly originalDate, DateOnly adjustedDate, decimal amount, bool applyToFuture, bool updateClonedScenarios)
    {
        var scenario = Scenarios.First(s => s.Id == scenarioId);
        SetActiveScenario(scenario.Id);
        var component = scenario.Components.First(c => c.Id == componentId);
        // The signature is captured before the adjustment, so that clones can be matched on their
        // unadjusted state.
        var originalSignature = ComponentSignature.From(component);
        // The amount is made positive and rounded to 2 places. decimal.Round defaults to banker's
        // rounding, so -12.345 becomes 12.34 and 12.355 becomes 12.36.
        var cleanAmount = decimal.Round(Math.Abs(amount), 2);
        ApplyOccurrenceAdjustment(scenario, component, originalDate, adjustedDate, cleanAmount, applyToFuture);
        await RecalculateScenarioAsync(scenario);
        if (!updateClonedScenarios) return;
        foreach (var cloneScenario in CloneDescendantsOf(scenario))
        {
            var cloneComponent = cloneScenario.Components.FirstOrDefault(item => item.Id == componentId)
                ?? cloneScenario.Components.FirstOrDefault(item => ComponentSignature.From(item) == originalSignature);
            if (cloneComponent is null) continue;
            // The same rounded amount and dates are applied to each matched clone, which is then
            // recalculated on its own.
            ApplyOccurrenceAdjustment(cloneScenario, cloneComponent, originalDate, adjustedDate, cleanAmount, applyToFuture);
            await RecalculateScenarioAsync(cloneScenario);
        }
    }

    public async Task UpdateSettingsAsync(string organisationName, string currencyCode, string countryCode, ProfileType profileType, bool vatRegistered, decimal defaultVatRate, decimal corporationTaxRate, int vatQuarterStartMonth, bool automaticallyDeductVatPayments, int vatPaymentMonthsAfterQuarterEnd, int vatPaymentDayOfMonth, int financialYearStartMonth, int financialYearStartDay, DateOnly forecastStartDate, DateOnly forecastEndDate, List<CashAccount>? cashAccounts = null, List<string>? categories = null, List<Guid>? allowedTransferTargetProfileIds = null, bool? alwaysRouteCrossProfileTransfersViaDirectorLoanAccount = null)
    {
        Organisation.Name = organisationName.Trim();
        Organisation.CurrencyCode = currencyCode.Trim().ToUpperInvariant();
        Organisation.CountryCode = countryCode.Trim().ToUpperInvariant();
        Organisation.ProfileType = profileType;
        Organisation.Settings.VatRegistered = vatRegistered;
        Organisation.Settings.DefaultVatRate = defaultVatRate;
        Organisation.Settings.CorporationTaxRate = corporationTaxRate;
        // Month values are clamped to 1–12. For example, 0 becomes 1 and 13 becomes 12.
        Organisation.Settings.VatQuarterStartMonth = Math.Clamp(vatQuarterStartMonth, 1, 12);
        Organisation.Settings.AutomaticallyDeductVatPayments = automaticallyDeductVatPayments;
        Organisation.Settings.VatPaymentMonthsAfterQuarterEnd = Math.Clamp(vatPaymentMonthsAfterQuarterEnd, 0, 12);
        Organisation.Settings.VatPaymentDayOfMonth = Math.Clamp(vatPaymentDayOfMonth, 1, 31);
        Organisation.Settings.FinancialYearStartMonth = Math.Clamp(financialYearStartMonth, 1, 12);
        // This uses the month as already clamped, so the day is validated against the month that
        // is actually stored.
        Organisation.Settings.FinancialYearStartDay = ClampDayForMonth(Organisation.Settings.FinancialYearStartMonth, financialYearStartDay);
        ApplyProfileTaxDefaults();
        // A null list keeps the current one, but it is still re-sanitised against the profile
        // type, which this call may have just changed.
        Organisation.Settings.CashAccounts = SanitiseCashAccounts(cashAccounts ?? Organisation.Settings.CashAccounts, Organisation.ProfileType);
        Organisation.Settings.Categories = SanitiseCategories(categories ?? Organisation.Settings.Categories, Organisation.ProfileType);
        Organisation.Settings.AllowedTransferTargetProfileIds = SanitiseTransferTargetProfileIds(allowedTransferTargetProfileIds ?? Organisation.Settings.AllowedTransferTargetProfileIds);
        // Routing through the director loan account can only stay on for Business profiles. For
        // any other profile type it is forced to false, even if true is passed.
        Organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = Organisation.ProfileType == ProfileType.Business && (alwaysRouteCrossProfileTransfersViaDirectorLoanAccount ?? Organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount);
        // The current plan mirrors the organisation settings, so its values are read back from
        // Organisation.Settings after clamping rather than taken from the raw arguments.
        Plan.CurrencyCode = Organisation.CurrencyCode;
        Plan.ProfileType = Organisation.ProfileType;
        Plan.DefaultVatRate = Organisation.Settings.DefaultVatRate;
        Plan.CorporationTaxRate = Organisation.Settings.CorporationTaxRate;
        Plan.VatQuarterStartMonth = Organisation.Settings.VatQuarterStartMonth;
        Plan.AutomaticallyDeductVatPayments = Organisation.Settings.AutomaticallyDeductVatPayments;
        Plan.VatPaymentMonthsAfterQuarterEnd = Organisation.Settings.VatPaymentMonthsAfterQuarterEnd;
        Plan.VatPaymentDayOfMonth = Organisation.Settings.VatPaymentDayOfMonth;
        Plan.FinancialYearStartMonth = Organisation.Settings.FinancialYearStartMonth;
        Plan.FinancialYearStartDay = Organisation.Settings.FinancialYearStartDay;
        Plan.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = Organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount;
        Plan.StartDate = forecastStartDate;
        Plan.EndDate = forecastEndDate;
        Plan.CashAccounts = Organisation.Settings.CashAccounts;
        // The opening balance is derived only after the cash accounts have been replaced, so it
        // reflects the sanitised list.
        Plan.OpeningBankBalance = MainBankOpeningBalance();
        // Every loaded scenario takes the new forecast window and opening balance before the
        // recalculation below.
        foreach (var scenario in Scenarios)
        {
            scenario.StartDate = forecastStartDate;
            scenario.EndDate = forecastEndDate;
            scenario.OpeningBankBalance = Plan.OpeningBankBalance;
        }
        // Organisation and plan are persisted before RecalculateAllAsync runs.
        await _organisations.UpsertAsync(Organisation);
        await _plans.UpsertAsync(Plan);
        await RecalculateAllAsync();
    }

    public async Task<ForecastPlan> CreatePlanAsync(string name, string description, DateOnly startDate, DateOnly endDate, decimal openingBankBalance, decimal defaultVatRate, decimal corporationTaxRate)
    {
        // The organisation's main bank account balance is set first. The new plan's CashAccounts
        // refers to the organisation's cash account list, so it sees that balance.
        SetMainBankOpeningBalance(openingBankBalance);
        var plan = new ForecastPlan
        {
            OrganisationId = Organisation.Id,
            Name = name.Trim(),
            Description = description.Trim(),
            StartDate = startDate,
            EndDate = endDate,
            CurrencyCode = Organisation.CurrencyCode,
            OpeningBankBalance = openingBankBalance,
            ProfileType = Organisation.ProfileType,
            DefaultVatRate = defaultVatRate,
            CorporationTaxRate = corporationTaxRate,
            VatQuarterStartMonth = Organisation.Settings.VatQuarterStartMonth,
            AutomaticallyDeductVatPayments = Organisation.Settings.AutomaticallyDeductVatPayments,
            VatPaymentMonthsAfterQuarterEnd = Organisation.Settings.VatPaymentMonthsAfterQuarterEnd,
            VatPaymentDayOfMonth = Organisation.Settings.VatPaymentDayOfMonth,
            FinancialYearStartMonth = Organisation.Settings.FinancialYearStartMonth,
            FinancialYearStartDay = Organisation.Settings.FinancialYearStartDay,
            AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = Organisation.Settings.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount,
            CashAccounts = Organisation.Settings.CashAccounts,
        };
        Plans.Add(plan);
        // Plan is assigned after deduplication, so the new plan becomes the current one.
        DeduplicatePlans(); Plan = plan;
        // The new plan becomes current with only its baseline scenario. The earlier plan's
        // scenarios and results are dropped from memory.
        Scenarios.Clear(); Results.Clear();
        ScenarioCounts[plan.Id] = 1;
        await _plans.UpsertAsync(plan);
        await _organisations.UpsertAsync(Organisation);
        var baseline = new ForecastScenario
        {
            OrganisationId = Organisation.Id,
            ForecastPlanId = plan.Id,
            Name = "Base Forecast",
            Description = "New baseline scenario.",
            IsBaseline = true,
            StartDate = plan.StartDate,
            EndDate = plan.EndDate,
            OpeningBankBalance = plan.OpeningBankBalance,
        };
        Scenarios.Add(baseline);
        SetActiveScenario(baseline.Id);
        await _scenarios.UpsertAsync(baseline);
        // The baseline result is calculated directly and stored in Results before it is persisted.
        Results[baseline.Id] = await CalculateAsync(plan, baseline);
        await _results.UpsertAsync(Results[baseline.Id]);
        return plan;
    }

    public async Task<ForecastPlan> ClonePlanAsync(Guid sourcePlanId)
    {
        DeduplicatePlans();
        var sourcePlan = Plans.First(plan => plan.Id == sourcePlanId);
        // For the current plan the in-memory scenarios are used. Otherwise the repository is asked
        // for the source plan's non-archived scenarios. Both sets pass through DistinctById.
        var sourceScenarios = sourcePlanId == Plan.Id
            ? DistinctById(Scenarios)
            : DistinctById(await _scenarios.GetAsync(scenario => scenario.ForecastPlanId == sourcePlanId && scenario.ArchivedAt == null));
        // If the source has no scenarios, a baseline is made from the source plan's dates and
        // balance, so the clone always has at least one scenario.
        if (sourceScenarios.Count == 0)
        {
            sourceScenarios.Add(new ForecastScenario { OrganisationId = Organisation.Id, ForecastPlanId = sourcePlan.Id, Name = "Base Forecast", Description = "Recovered baseline scenario.", IsBaseline = true, StartDate = sourcePlan.StartDate, EndDate = sourcePlan.EndDate, OpeningBankBalance = sourcePlan.OpeningBankBalance });
        }

        // Every setting is copied from the source plan except CashAccounts. That one is taken from
        // the organisation's current list, not from the source plan.
        var clonedPlan = new ForecastPlan
        {
            OrganisationId = Organisation.Id,
            Name = UniquePlanCopyName(sourcePlan.Name),
            Description = $"Clone of {sourcePlan.Name}",
            StartDate = sourcePlan.StartDate,
            EndDate = sourcePlan.EndDate,
            CurrencyCode = sourcePlan.CurrencyCode,
            OpeningBankBalance = sourcePlan.OpeningBankBalance,
            ProfileType = sourcePlan.ProfileType,
            DefaultVatRate = sourcePlan.DefaultVatRate,
            CorporationTaxRate = sourcePlan.CorporationTaxRate,
            VatQuarterStartMonth = sourcePlan.VatQuarterStartMonth,
            AutomaticallyDeductVatPayments = sourcePlan.AutomaticallyDeductVatPayments,
            VatPaymentMonthsAfterQuarterEnd = sourcePlan.VatPaymentMonthsAfterQuarterEnd,
            VatPaymentDayOfMonth = sourcePlan.VatPaymentDayOfMonth,
            FinancialYearStartMonth = sourcePlan.FinancialYearStartMonth,
            FinancialYearStartDay = sourcePlan.FinancialYearStartDay,
            AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount = sourcePlan.AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount,
            CashAccounts = Organisation.Settings.CashAccounts,
        };
        Plans.Add(clonedPlan);
        DeduplicatePlans();
        await _plans.UpsertAsync(clonedPlan);

        // Each cloned scenario is calculated, marked Clean and persisted along with its result.
        // Neither the scenarios nor the current Plan in memory change, so the clone does not
        // become active.
        foreach (var scenario in sourceScenarios)
        {
            var clonedScenario = CloneScenarioForPlan(scenario, clonedPlan);
            var clonedResult = await CalculateAsync(clonedPlan, clonedScenario);
            clonedScenario.RecalculationStatus = RecalculationStatus.Clean;
            clonedScenario.LastCalculatedAt = clonedResult.CalculatedAt;
            await _scenarios.UpsertAsync(clonedScenario);
            await _results.UpsertAsync(clonedResult);
        }
        // The count is the number of source scenarios, including a recovered baseline if one was
        // created.
        ScenarioCounts[clonedPlan.Id] = sourceScenarios.Count;
        return clonedPlan;
    }

    public async Task UpdatePlanAsync(Guid planId, string name, string description, DateOnly startDate, DateOnly endDate, decimal openingBankBalance, decimal defaultVatRate, decimal corporationTaxRate)
    {
        var plan = Plans.First(p => p.Id == planId);
        plan.Name = name.Trim(); plan.Description = description.Trim();
        plan.StartDate = startDate; plan.EndDate = endDate;
        // The organisation's main bank balance is updated whichever plan is edited, and it is
        // persisted below.
        SetMainBankOpeningBalance(openingBankBalance);
        plan.OpeningBankBalance = openingBankBalance;
        plan.ProfileType = Organisation.ProfileType;
        plan.DefaultVatRate = defaultVatRate; plan.CorporationTaxRate = corporationTaxRate;
        plan.CashAccounts = Organisation.Settings.CashAccounts;
        // Loaded scenarios are only retimed and recalculated when the edited plan is the current
        // one. Other plans' scenarios are left as stored.
        if (Plan.Id == planId)
        {
            foreach (var scenario in Scenarios) { scenario.StartDate = startDate; scenario.EndDate = endDate; scenario.OpeningBankBalance = openingBankBalance; }
            await RecalculateAllAsync();
        }
        // Here persistence comes after recalculation, the reverse of the order in
        // UpdateSettingsAsync.
        await _organisations.UpsertAsync(Organisation);
        await _plans.UpsertAsync(plan);
    }
}
