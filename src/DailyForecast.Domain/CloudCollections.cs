/*
 * Defines the stored forecast plan, its thresholds and reserve switches, and the component kinds
 * that derive from ForecastComponent. Each component constructor sets the inherited ComponentType
 * to its own enum member, so the tag matches the class without the caller setting it. Supporting
 * types split a payment across accounts, organisations or scenarios, override single dated
 * occurrences, and describe VAT treatment. None of these types checks its own values, so ranges
 * and consistency depend on whatever code fills and reads them.
 */
using System;
using System.Collections.Generic;

namespace DailyForecast.Domain
{
    /// <summary>
    /// A plan is tied to one organisation by OrganisationId. StartDate and EndDate default to
    /// DateOnly.MinValue until they are set, and nothing here checks that EndDate falls after
    /// StartDate.
    /// </summary>
    public sealed class ForecastPlan : Document
    {
        public Guid OrganisationId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = "GBP";
        public DateOnly StartDate { get; set; }
        public DateOnly EndDate { get; set; }
        public decimal OpeningBankBalance { get; set; }
        /// <summary>
        /// If left unset, this is Business, the enum's first member.
        /// </summary>
        public ProfileType ProfileType { get; set; }
        public decimal DefaultVatRate { get; set; } = 20;
        public decimal CorporationTaxRate { get; set; } = 25;
        /// <summary>
        /// The month in which the first VAT quarter starts. With the default of 1, the quarters end
        /// in March, June, September and December.
        /// </summary>
        public int VatQuarterStartMonth { get; set; } = 1;
        public bool AutomaticallyDeductVatPayments { get; set; }
        /// <summary>
        /// With a January quarter start, a quarter ending 31 March with 2 months and day 7 gives a
        /// payment due on 7 May.
        /// </summary>
        public int VatPaymentMonthsAfterQuarterEnd { get; set; } = 2;
        public int VatPaymentDayOfMonth { get; set; } = 7;
        /// <summary>
        /// With the defaults of 4 and 1, the financial year starts on 1 April.
        /// </summary>
        public int FinancialYearStartMonth { get; set; } = 4;
        public int FinancialYearStartDay { get; set; } = 1;
        public bool AlwaysRouteCrossProfileTransfersViaDirectorLoanAccount { get; set; }
        /// <summary>
        /// The plan's own account list, kept separately from OrganisationSettings.CashAccounts.
        /// Each account carries its own OpeningBalance alongside OpeningBankBalance above.
        /// </summary>
        public List<CashAccount> CashAccounts { get; set; } = new();
        public bool IsArchived { get; set; }
    }

    /// <summary>
    /// LowCashThreshold defaults to a currency floor of 2500 and RunwayWarningDays to 90 days. Both
    /// reserve switches start on.
    /// </summary>
    public sealed class ForecastAssumptions
    {
        public decimal LowCashThreshold { get; set; } = 2500;
        public int RunwayWarningDays { get; set; } = 90;
        public bool ReserveVat { get; set; } = true;
        public bool ReserveCorporationTax { get; set; } = true;
    }

    /// <summary>
    /// Value is read according to DistributionType, which defaults to Percentage. All three target
    /// ids are nullable, so any of them may be left unset.
    /// </summary>
    public sealed class PaymentDistribution
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public Guid? TargetOrganisationId { get; set; }
        public Guid? TargetAccountId { get; set; }
        public Guid? TargetScenarioId { get; set; }
        public bool CascadeToTargetScenarioClones { get; set; }
        public DistributionType DistributionType { get; set; } = DistributionType.Percentage;
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Date holds the occurrence's own date. AdjustedDate is nullable, so an override may carry no
    /// new date.
    /// </summary>
    public sealed class ForecastOccurrenceOverride
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateOnly Date { get; set; }
        public DateOnly? AdjustedDate { get; set; }
        public decimal Amount { get; set; }
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// By default VAT applies at 20, the same figure as the plan's DefaultVatRate default.
    /// </summary>
    public sealed class VatTreatment
    {
        public bool Applies { get; set; } = true;
        public decimal Rate { get; set; } = 20;
    }

    /// <summary>
    /// Percentage fields hold whole percent values, as the defaults show: a VatRate of 20 and a
    /// ProbabilityPercentage of 100.
    /// </summary>
    public sealed class RevenueStreamComponent : ForecastComponent
    {
        public string AccountName { get; set; } = "Main Current Account";
        public decimal Amount { get; set; }
        public Frequency Frequency { get; set; } = Frequency.Monthly;
        public InvoiceTiming InvoiceTiming { get; set; }
        /// <summary>
        /// Nullable here and in ExpenseStreamComponent, whereas StaffCostComponent always holds a
        /// day, defaulting to 28.
        /// </summary>
        public int? PaymentDayOfMonth { get; set; }
        /// <summary>
        /// Payment terms default to 14 days, while DebtorDelayDays defaults to 0.
        /// </summary>
        public int PaymentTermsDays { get; set; } = 14;
        public decimal VatRate { get; set; } = 20;
        public GrowthType GrowthType { get; set; }
        public decimal GrowthPercentage { get; set; }
        public decimal ProbabilityPercentage { get; set; } = 100;
        public int DebtorDelayDays { get; set; }
        public RevenueStreamComponent() { ComponentType = ForecastComponentType.RevenueStream; }
    }

    public sealed class ExpenseStreamComponent : ForecastComponent
    {
        public string AccountName { get; set; } = "Main Current Account";
        public decimal Amount { get; set; }
        public Frequency Frequency { get; set; } = Frequency.Monthly;
        public PaymentTiming PaymentTiming { get; set; }
        public int? PaymentDayOfMonth { get; set; }
        public decimal VatRate { get; set; } = 20;
        /// <summary>
        /// Expenses carry a single inflation figure and no GrowthType, unlike revenue streams.
        /// </summary>
        public decimal InflationPercentage { get; set; }
        public int SupplierPaymentTermsDays { get; set; }
        public ExpenseStreamComponent() { ComponentType = ForecastComponentType.ExpenseStream; }
    }

    public sealed class StaffCostComponent : ForecastComponent
    {
        public string AccountName { get; set; } = "Main Current Account";
        public decimal GrossSalary { get; set; }
        public decimal EmployerNi { get; set; }
        public decimal PensionContribution { get; set; }
        public Frequency PaymentFrequency { get; set; } = Frequency.Monthly;
        /// <summary>
        /// Day 28 exists in every month, including February.
        /// </summary>
        public int PaymentDayOfMonth { get; set; } = 28;
        public decimal AnnualIncreasePercentage { get; set; }
        public decimal BonusAmount { get; set; }
        public StaffCostComponent() { ComponentType = ForecastComponentType.StaffCost; }
    }

    public sealed class LoanComponent : ForecastComponent
    {
        public string AccountName { get; set; } = "Main Current Account";
        public decimal Principal { get; set; }
        /// <summary>
        /// DrawdownDate and RepaymentStartDate both default to DateOnly.MinValue until they are
        /// set.
        /// </summary>
        public DateOnly DrawdownDate { get; set; }
        public decimal InterestRate { get; set; }
        public Frequency RepaymentFrequency { get; set; } = Frequency.Monthly;
        public DateOnly RepaymentStartDate { get; set; }
        public decimal RepaymentAmount { get; set; }
        public int TermMonths { get; set; }
        /// <summary>
        /// RepaymentAmount and TermMonths are both stored, and nothing here keeps them consistent
        /// with Principal and InterestRate.
        /// </summary>
        public int InterestOnlyPeriodMonths { get; set; }
        public decimal ArrangementFee { get; set; }
        public LoanComponent() { ComponentType = ForecastComponentType.Loan; }
    }

    public sealed class AssetPurchaseComponent : ForecastComponent
    {
        public string AccountName { get; set; } = "Main Current Account";
        public decimal PurchaseAmount { get; set; }
        public DateOnly PurchaseDate { get; set; }
        public int PaymentTermsDays { get; set; }
        public decimal VatRate { get; set; } = 20;
        /// <summary>
        /// DepreciationMethod and FinanceType are free strings rather than enums, so any text is
        /// accepted. They default to StraightLine and Cash.
        /// </summary>
        public string DepreciationMethod { get; set; } = "StraightLine";
        public int UsefulLifeMonths { get; set; } = 36;
        public string FinanceType { get; set; } = "Cash";
        public AssetPurchaseComponent() { ComponentType = ForecastComponentType.AssetPurchase; }
    }

    public sealed class FundingComponent : ForecastComponent
    {
        public string AccountName { get; set; } = "Main Current Account";
        public decimal Amount { get; set; }
        /// <summary>
        /// ReceivedDate defaults to DateOnly.MinValue. FundingType defaults to OwnerInjection, its
        /// first member.
        /// </summary>
        public DateOnly ReceivedDate { get; set; }
        public FundingType FundingType { get; set; }
        public bool RepaymentRequired { get; set; }
        public decimal EquityPercentage { get; set; }
        public FundingComponent() { ComponentType = ForecastComponentType.Funding; }
    }

    public sealed class TaxLiabilityComponent : ForecastComponent
    {
        public string AccountName { get; set; } = "Main Current Account";
        public TaxType TaxType { get; set; } = TaxType.Custom;
        /// <summary>
        /// CalculationMethod defaults to FixedAmount. Amount and Percentage are both stored
        /// whichever method is chosen.
        /// </summary>
        public CalculationMethod CalculationMethod { get; set; }
        public DateOnly DueDate { get; set; }
        public decimal Amount { get; set; }
        public decimal Percentage { get; set; }
        public bool ReserveEnabled { get; set; }
        public TaxLiabilityComponent() { ComponentType = ForecastComponentType.TaxLiability; }
    }

    public sealed class OneOffEventComponent : ForecastComponent
    {
        /// <summary>
        /// Direction defaults to Out. VatRate defaults to 0 and VatApplies to false, unlike the
        /// rate of 20 used by the other components, while VatInclusive starts true.
        /// </summary>
        public CashDirection CashDirection { get; set; } = CashDirection.Out;
        public DateOnly EventDate { get; set; }
        public decimal Amount { get; set; }
        public string AccountName { get; set; } = "Main Current Account";
        public decimal VatRate { get; set; }
        public bool VatInclusive { get; set; } = true;
        public bool VatApplies { get; set; }
        public OneOffEventComponent() { ComponentType = ForecastComponentType.OneOffEvent; }
    }
}
