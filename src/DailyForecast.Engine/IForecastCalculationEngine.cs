/*
 * Defines an asynchronous contract that computes a forecast result from a plan and scenario.
 */
using DailyForecast.Domain;

namespace DailyForecast.Engine;

public interface IForecastCalculationEngine
{
    Task<ForecastResult> CalculateAsync(
        ForecastPlan plan,
        ForecastScenario scenario,
        CancellationToken cancellationToken = default);
}
