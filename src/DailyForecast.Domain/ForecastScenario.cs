/*
 * Holds the stored shape of a forecast scenario and the shared base of its cash-flow components. A
 * scenario belongs to a plan and an organisation, and has its own dates and opening balance. It
 * owns the component list that the calculation engine expands into dated events.
 * RecalculationStatus and LastCalculatedAt track whether its stored result is current.
 */
using System;
using System.Collections.Generic;

namespace DailyForecast.Domain
{
    /// <summary>
    /// One what-if version of a plan; its components generate the forecast events.
    /// </summary>
    public sealed class ForecastScenario : Document
    {
        public Guid OrganisationId { get; set; }
        public Guid ForecastPlanId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// A default value makes the engine fall back to the plan's start date, and EndDate falls
        /// back to the plan's end date the same way.
        /// </summary>
        public DateOnly StartDate { get; set; }
        public DateOnly EndDate { get; set; }
        public decimal OpeningBankBalance { get; set; }
        public bool IsBaseline { get; set; }
        public bool IsLocked { get; set; }
        public List<ForecastComponent> Components { get; set; } = new();
        public ForecastAssumptions Assumptions { get; set; } = new();
        /// <summary>
        /// Starts Dirty. Saving sets it back to Dirty, a successful recalculation sets Clean and a
        /// failed one sets Failed.
        /// </summary>
        public RecalculationStatus RecalculationStatus { get; set; } = RecalculationStatus.Dirty;
        public DateTime? LastCalculatedAt { get; set; }
        /// <summary>
        /// Scenarios with a value here are left out of the plan's scenario listing.
        /// </summary>
        public DateTime? ArchivedAt { get; set; }
    }

    /// <summary>
    /// Common fields of every regular payment or event; ComponentType tags the concrete class.
    /// </summary>
    public abstract class ForecastComponent
    {
        /// <summary>
        /// A cloned scenario keeps this Id on its copy of the component.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public ForecastComponentType ComponentType { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        /// <summary>
        /// Clones get their own list. The workspace store also uses tags such as "ledger",
        /// "transfer" and "cross-profile-transfer" to find the entries it generated.
        /// </summary>
        public List<string> Tags { get; set; } = new();
        public DateOnly StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        public decimal StartingBalance { get; set; }
        public PaymentBucket Bucket { get; set; }
        public bool ReserveVatToPot { get; set; }
        public bool ReserveTaxToPot { get; set; }
        public string RepaymentAccountName { get; set; } = string.Empty;
        public bool StopWhenRepaymentAccountCleared { get; set; }
        public List<PaymentDistribution> Distributions { get; set; } = new();
        public List<ForecastOccurrenceOverride> OccurrenceOverrides { get; set; } = new();
        /// <summary>
        /// A disabled component produces no events, so it moves no balance and raises no alert.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public VatTreatment VatTreatment { get; set; } = new();
        public string Notes { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
