/*
 * Holds the calculated output of a forecast for one organisation, plan and scenario: the dated
 * events, daily cash positions, monthly and annual summaries, alerts and headline KPIs. Alerts
 * refer back to events through their ids, and every list starts empty. These types only store
 * figures. Apart from DailyCashPosition.IsOverdrawn, none of them derives one value from another.
 */
using System;
using System.Collections.Generic;

namespace DailyForecast.Domain
{
    public sealed class ForecastResult : Document
    {
        public Guid OrganisationId { get; set; }
        public Guid ForecastPlanId { get; set; }
        public Guid ScenarioId { get; set; }
        /// <summary>
        /// Has no default, so an unset result reads DateTime.MinValue.
        /// </summary>
        public DateTime CalculatedAt { get; set; }
        public List<ForecastEvent> Events { get; set; } = new();
        public List<DailyCashPosition> DailyCashPositions { get; set; } = new();
        public List<MonthlyForecastSummary> MonthlySummaries { get; set; } = new();
        public List<AnnualForecastSummary> AnnualSummaries { get; set; } = new();
        public List<ForecastAlert> Alerts { get; set; } = new();
        public ForecastKpis Kpis { get; set; } = new();
    }

    public sealed class DailyCashPosition
    {
        public DateOnly Date { get; set; }
        /// <summary>
        /// The closing balance is stored rather than computed from the other three fields, so
        /// whatever fills these must keep them consistent.
        /// </summary>
        public decimal OpeningBalance { get; set; }
        public decimal CashIn { get; set; }
        public decimal CashOut { get; set; }
        public decimal ClosingBalance { get; set; }
        /// <summary>
        /// True only when the balance is strictly below zero: a closing balance of 0 is not
        /// overdrawn, but -0.01 is.
        /// </summary>
        public bool IsOverdrawn => ClosingBalance < 0;
    }

    public sealed class MonthlyForecastSummary
    {
        /// <summary>
        /// The month is stored as a plain number beside Year, not as a date.
        /// </summary>
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal Income { get; set; }
        public decimal Expenses { get; set; }
        public decimal TaxPayments { get; set; }
        public decimal ClosingBalance { get; set; }
    }

    public sealed class AnnualForecastSummary
    {
        public int Year { get; set; }
        public decimal Income { get; set; }
        public decimal Expenses { get; set; }
        public decimal TaxPayments { get; set; }
        public decimal ClosingBalance { get; set; }
    }

    public sealed class ForecastEvent
    {
        /// <summary>
        /// Each new event gets a fresh id, and alerts list these ids in RelatedEventIds.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ScenarioId { get; set; }
        public Guid ComponentId { get; set; }
        public DateOnly Date { get; set; }
        public decimal Amount { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public ForecastEventType Type { get; set; }
        /// <summary>
        /// By default an event counts as a cash event and not as a tax event.
        /// </summary>
        public bool IsCashEvent { get; set; } = true;
        public bool IsTaxEvent { get; set; }
        /// <summary>
        /// NetAmount and VatAmount sit beside Amount with no enforced sum between them.
        /// </summary>
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public string Source { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public PaymentBucket Bucket { get; set; }
    }

    public sealed class ForecastAlert
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ForecastAlertType AlertType { get; set; }
        public AlertSeverity Severity { get; set; }
        public DateOnly Date { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an alert need not carry an amount.
        /// </summary>
        public decimal? Amount { get; set; }
        public List<Guid> RelatedEventIds { get; set; } = new();
    }

    public sealed class ForecastKpis
    {
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }
        public decimal LowestBalance { get; set; }
        /// <summary>
        /// Both are nullable, so a missing overdraft date or runway figure can be told apart from a
        /// zero.
        /// </summary>
        public DateOnly? FirstOverdraftDate { get; set; }
        public int? CashRunwayDays { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal TotalTaxPayments { get; set; }
        public decimal TotalVatCollected { get; set; }
        public decimal VatReserve { get; set; }
        public decimal CorporationTaxReserve { get; set; }
        public decimal BusinessMovement { get; set; }
        public decimal PersonalMovement { get; set; }
        /// <summary>
        /// The default label until something sets it.
        /// </summary>
        public string Confidence { get; set; } = "Seeded forecast";
    }
}
