/*
 * Enumerations used across the domain types. No member has an explicit value, so each member's
 * underlying value is its zero-based position, and any unset field of these types reads as the
 * first member.
 */
namespace DailyForecast.Domain
{
    /// <summary>
    /// BiAnnually and the multi-year periods come after Custom, so numeric order does not follow
    /// period length.
    /// </summary>
    public enum Frequency { Daily, Weekly, Monthly, Quarterly, Annually, OneOff, Custom, BiAnnually, EveryThreeYears, EveryFourYears, EveryFiveYears, EveryTenYears }
    public enum InvoiceTiming { StartOfPeriod, EndOfPeriod, FixedDay }
    public enum PaymentTiming { StartOfPeriod, EndOfPeriod, FixedDay }
    public enum GrowthType { None, Monthly, Annual }
    /// <summary>
    /// OrganisationSettings leaves this field unset, so it starts as Standard even though a None
    /// member exists.
    /// </summary>
    public enum VatScheme { Standard, CashAccounting, FlatRate, None }
    public enum ProfileType { Business, Personal }
    public enum TaxType { Vat, CorporationTax, PayeEstimate, DividendTaxEstimate, Custom }
    public enum CalculationMethod { FixedAmount, PercentageOfProfit, PercentageOfRevenue }
    public enum FundingType { OwnerInjection, Investment, Grant, BankLoan, DirectorLoan, Other }
    public enum RecalculationStatus { Clean, Dirty, Calculating, Failed }
    /// <summary>
    /// AuditEntry defaults to Transfer, while any other unset field of this type reads as Income.
    /// </summary>
    public enum ForecastEventType { Income, Expense, Tax, Funding, LoanDrawdown, LoanRepayment, AssetPurchase, Transfer, StartingBalance }
    public enum DistributionType { FixedAmount, Percentage }
    public enum ForecastAlertType { OverdraftRisk, LowCashReserve, LargePaymentDue, TaxDue, RunwayBelowThreshold, RevenueDrop, ExpenseSpike, LatePaymentRisk }
    public enum AlertSeverity { Info, Warning, Critical }
    /// <summary>
    /// Unset Bucket fields in AuditEntry and ForecastEvent read as Business.
    /// </summary>
    public enum PaymentBucket { Business, Personal }
    public enum ForecastComponentType { RevenueStream, ExpenseStream, StaffCost, Loan, AssetPurchase, Funding, TaxLiability, OneOffEvent }
    public enum CashDirection { In, Out }
}
