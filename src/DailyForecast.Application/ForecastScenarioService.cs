/*
 * Lists a plan's scenarios that are not archived, saves edited scenarios after validation, and
 * clones a scenario into a new stored scenario. Saving and cloning both set the status to Dirty
 * before the upsert, so the stored scenario is marked as needing recalculation. Cloning passes
 * each component through CloneComponent. That method copies the type-specific fields by matching
 * on the runtime type, then copies the shared base fields. It gives the clone its own tag list,
 * distributions, overrides, VAT treatment and assumptions, so later edits to either scenario's
 * component collections leave the other unchanged. Cloning never calls ValidateScenario.
 */
using DailyForecast.Domain;
using DailyForecast.Shared;

namespace DailyForecast.Application;

public sealed class ForecastScenarioService
{
    private readonly IRepository<ForecastScenario> _scenarios;

    public ForecastScenarioService(IRepository<ForecastScenario> scenarios) => _scenarios = scenarios;

    /// <summary>
    /// Archiving is detected by ArchivedAt being null, so a scenario with any archive timestamp is
    /// excluded. Locked scenarios are still returned.
    /// </summary>
    public Task<List<ForecastScenario>> GetScenariosAsync(Guid planId, CancellationToken cancellationToken = default)
        => _scenarios.GetAsync(scenario => scenario.ForecastPlanId == planId && scenario.ArchivedAt == null, cancellationToken);

    /// <summary>
    /// Any successful save resets the status to Dirty, so a stored result is treated as stale
    /// after an edit, even an unchanged one.
    /// </summary>
    public async Task<OperationResult<ForecastScenario>> SaveAsync(ForecastScenario scenario, CancellationToken cancellationToken = default)
    {
        var errors = ValidateScenario(scenario);
        if (errors.Count > 0) return OperationResult<ForecastScenario>.Fail("Scenario validation failed.", errors);
        // The status is set before the upsert so that the stored document carries Dirty. When
        // validation fails, this line is not reached and the status stays as it was.
        scenario.RecalculationStatus = RecalculationStatus.Dirty;
        var saved = await _scenarios.UpsertAsync(scenario, cancellationToken);
        return OperationResult<ForecastScenario>.Ok(saved);
    }

    /// <summary>
    /// Builds a new scenario without copying Id, lock state, archive date or last calculation time;
    /// it starts unlocked with status Dirty. No validation runs, so an empty name or a source
    /// with bad dates is saved as given.
    /// </summary>
    public async Task<ForecastScenario> CloneAsync(ForecastScenario source, string name, CancellationToken cancellationToken = default)
    {
        // Description is always replaced with "Clone of" plus the source name, so the source's own
        // description is not carried over. Assumptions are copied field by field into a new
        // object, so changing a threshold on the clone leaves the source's value untouched.
        var clone = new ForecastScenario
        {
            OrganisationId = source.OrganisationId,
            ForecastPlanId = source.ForecastPlanId,
            Name = name,
            Description = $"Clone of {source.Name}",
            StartDate = source.StartDate,
            EndDate = source.EndDate,
            OpeningBankBalance = source.OpeningBankBalance,
            Components = source.Components.Select(CloneComponent).ToList(),
            Assumptions = new ForecastAssumptions
            {
                LowCashThreshold = source.Assumptions.LowCashThreshold,
                RunwayWarningDays = source.Assumptions.RunwayWarningDays,
                ReserveVat = source.Assumptions.ReserveVat,
                ReserveCorporationTax = source.Assumptions.ReserveCorporationTax
            },
            RecalculationStatus = RecalculationStatus.Dirty
        };
        // Nothing is stored if CloneComponent throws for an unsupported component type while the
        // initializer runs. Otherwise the caller receives whatever the repository returns from the
        // upsert.
        return await _scenarios.UpsertAsync(clone, cancellationToken);
    }

    private static List<string> ValidateScenario(ForecastScenario scenario)
    {
        var errors = new List<string>();
        // The lock check is part of validation, so saving a locked scenario fails and its status
        // is not switched to Dirty. All three checks always run; for example, a locked scenario
        // with a blank name returns two messages.
        if (scenario.IsLocked) errors.Add("Scenario cannot be edited while locked.");
        if (string.IsNullOrWhiteSpace(scenario.Name)) errors.Add("Scenario name is required.");
        if (scenario.EndDate <= scenario.StartDate) errors.Add("Scenario end date must be after start date.");
        return errors;
    }

    private static ForecastComponent CloneComponent(ForecastComponent component)
    {
        // The switch matches on the runtime type. A component of any other subtype reaches the
        // default arm and throws NotSupportedException naming its ComponentType, which aborts the
        // whole clone.
        ForecastComponent cloned = component switch
        {
            RevenueStreamComponent revenue => new RevenueStreamComponent
            {
                AccountName = revenue.AccountName,
                Amount = revenue.Amount,
                Frequency = revenue.Frequency,
                InvoiceTiming = revenue.InvoiceTiming,
                PaymentTermsDays = revenue.PaymentTermsDays,
                PaymentDayOfMonth = revenue.PaymentDayOfMonth,
                GrowthType = revenue.GrowthType,
                GrowthPercentage = revenue.GrowthPercentage,
                VatRate = revenue.VatRate,
                DebtorDelayDays = revenue.DebtorDelayDays,
                ProbabilityPercentage = revenue.ProbabilityPercentage
            },
            ExpenseStreamComponent expense => new ExpenseStreamComponent
            {
                AccountName = expense.AccountName,
                Amount = expense.Amount,
                Frequency = expense.Frequency,
                PaymentTiming = expense.PaymentTiming,
                PaymentDayOfMonth = expense.PaymentDayOfMonth,
                VatRate = expense.VatRate,
                InflationPercentage = expense.InflationPercentage,
                SupplierPaymentTermsDays = expense.SupplierPaymentTermsDays
            },
            StaffCostComponent staff => new StaffCostComponent
            {
                AccountName = staff.AccountName,
                GrossSalary = staff.GrossSalary,
                EmployerNi = staff.EmployerNi,
                PensionContribution = staff.PensionContribution,
                PaymentFrequency = staff.PaymentFrequency,
                PaymentDayOfMonth = staff.PaymentDayOfMonth,
                AnnualIncreasePercentage = staff.AnnualIncreasePercentage,
                BonusAmount = staff.BonusAmount
            },
            LoanComponent loan => new LoanComponent
            {
                AccountName = loan.AccountName,
                Principal = loan.Principal,
                DrawdownDate = loan.DrawdownDate,
                InterestRate = loan.InterestRate,
                RepaymentStartDate = loan.RepaymentStartDate,
                RepaymentFrequency = loan.RepaymentFrequency,
                RepaymentAmount = loan.RepaymentAmount,
                TermMonths = loan.TermMonths,
                InterestOnlyPeriodMonths = loan.InterestOnlyPeriodMonths,
                ArrangementFee = loan.ArrangementFee
            },
            AssetPurchaseComponent asset => new AssetPurchaseComponent
            {
                AccountName = asset.AccountName,
                PurchaseAmount = asset.PurchaseAmount,
                PurchaseDate = asset.PurchaseDate,
                VatRate = asset.VatRate,
                DepreciationMethod = asset.DepreciationMethod,
                UsefulLifeMonths = asset.UsefulLifeMonths,
                PaymentTermsDays = asset.PaymentTermsDays,
                FinanceType = asset.FinanceType
            },
            FundingComponent funding => new FundingComponent
            {
                AccountName = funding.AccountName,
                Amount = funding.Amount,
                ReceivedDate = funding.ReceivedDate,
                FundingType = funding.FundingType,
                RepaymentRequired = funding.RepaymentRequired,
                EquityPercentage = funding.EquityPercentage
            },
            TaxLiabilityComponent tax => new TaxLiabilityComponent
            {
                AccountName = tax.AccountName,
                TaxType = tax.TaxType,
                CalculationMethod = tax.CalculationMethod,
                DueDate = tax.DueDate,
                Amount = tax.Amount,
                Percentage = tax.Percentage,
                ReserveEnabled = tax.ReserveEnabled
            },
            OneOffEventComponent oneOff => new OneOffEventComponent
            {
                EventDate = oneOff.EventDate,
                Amount = oneOff.Amount,
                CashDirection = oneOff.CashDirection,
                AccountName = oneOff.AccountName,
                VatRate = oneOff.VatRate,
                VatApplies = oneOff.VatApplies,
                VatInclusive = oneOff.VatInclusive
            },
            _ => throw new NotSupportedException(component.ComponentType.ToString())
        };

        // Component Ids are copied, unlike the scenario Id, so components in the clone and in the
        // source carry the same Ids.
        cloned.Id = component.Id;
        cloned.Name = component.Name;
        cloned.Description = component.Description;
        cloned.Category = component.Category;
        // ToList gives the clone its own tag list, so adding or removing a tag on one scenario's
        // component does not affect the other.
        cloned.Tags = component.Tags.ToList();
        cloned.StartDate = component.StartDate;
        cloned.EndDate = component.EndDate;
        cloned.StartingBalance = component.StartingBalance;
        cloned.Bucket = component.Bucket;
        cloned.ReserveVatToPot = component.ReserveVatToPot;
        cloned.ReserveTaxToPot = component.ReserveTaxToPot;
        cloned.RepaymentAccountName = component.RepaymentAccountName;
        cloned.StopWhenRepaymentAccountCleared = component.StopWhenRepaymentAccountCleared;
        // Each distribution is rebuilt as a new object, but its target organisation, account and
        // scenario ids are kept as they are. A clone therefore still distributes to the same
        // targets as its source.
        cloned.Distributions = component.Distributions.Select(distribution => new PaymentDistribution
        {
            Name = distribution.Name,
            AccountName = distribution.AccountName,
            TargetOrganisationId = distribution.TargetOrganisationId,
            TargetAccountId = distribution.TargetAccountId,
            TargetScenarioId = distribution.TargetScenarioId,
            CascadeToTargetScenarioClones = distribution.CascadeToTargetScenarioClones,
            DistributionType = distribution.DistributionType,
            Value = distribution.Value
        }).ToList();
        // Overrides are rebuilt as new objects, so editing an override's date, amount or notes on
        // the clone leaves the source's override unchanged.
        cloned.OccurrenceOverrides = component.OccurrenceOverrides.Select(occurrence => new ForecastOccurrenceOverride
        {
            Date = occurrence.Date,
            AdjustedDate = occurrence.AdjustedDate,
            Amount = occurrence.Amount,
            Notes = occurrence.Notes
        }).ToList();
        cloned.Enabled = component.Enabled;
        // VatTreatment is rebuilt rather than shared, copying Applies and Rate, for the same
        // reason as the lists above.
        cloned.VatTreatment = new VatTreatment
        {
            Applies = component.VatTreatment.Applies,
            Rate = component.VatTreatment.Rate
        };
        cloned.Notes = component.Notes;
        return cloned;
    }
}
