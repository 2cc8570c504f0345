/*
 * Identifies a transfer destination by organisation, plan, scenario and account ids and names, and
 * flags baseline scenarios.
 */
namespace DailyForecast.Infrastructure;

public sealed record CrossProfileTransferTarget(
    Guid OrganisationId,
    string OrganisationName,
    Guid PlanId,
    string PlanName,
    Guid ScenarioId,
    string ScenarioName,
    Guid AccountId,
    string AccountName,
    bool IsBaselineScenario);
