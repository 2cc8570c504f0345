/*
 * Records one action taken within an organisation. Scenario, component and event details are held
 * as plain values, and the plan, scenario and component ids are nullable, so an entry may leave
 * any of them unset.
 */
using DailyForecast.Domain;

namespace DailyForecast.Domain;

public sealed class AuditEntry : Document
{
    public Guid OrganisationId { get; set; }
    public Guid? ForecastPlanId { get; set; }
    public Guid? ScenarioId { get; set; }
    public Guid? ComponentId { get; set; }
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to UTC time at construction, unlike ForecastResult.CalculatedAt, which has no
    /// default.
    /// </summary>
    public DateTime RecordedAt { get; set; } = DateTime.UtcNow;
    public string ScenarioName { get; set; } = string.Empty;
    public string ScenarioDescription { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public DateOnly ActivityDate { get; set; }
    public PaymentBucket Bucket { get; set; }
    /// <summary>
    /// Defaults to Transfer rather than Income, which is the enum's first member.
    /// </summary>
    public ForecastEventType EventType { get; set; } = ForecastEventType.Transfer;
    public decimal Amount { get; set; }
    public bool IsCrossProfile { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public DateTime? ArchivedAt { get; set; }
}
