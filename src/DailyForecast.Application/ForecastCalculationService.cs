using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Shared;

namespace DailyForecast.Application;

public sealed class ForecastCalculationService
{
    private readonly IForecastCalculationEngine _engine;
    private readonly IRepository<ForecastResult> _results;

    public ForecastCalculationService(IForecastCalculationEngine engine, IRepository<ForecastResult> results)
    {
        _engine = engine;
        _results = results;
    }

    /// <summary>
    /// Marks the scenario Calculating before the engine call and sets Clean or Failed afterwards;
    /// the scenario itself is never saved here, so these status changes persist only if the caller
    /// saves the scenario.
    /// </summary>
    public async Task<OperationResult<ForecastResult>> RecalculateAsync(ForecastPlan plan, ForecastScenario scenario, CancellationToken cancellationToken = default)
    {
        try
        {
            scenario.RecalculationStatus = RecalculationStatus.Calculating;
            var result = await _engine.CalculateAsync(plan, scenario, cancellationToken);
            scenario.RecalculationStatus = RecalculationStatus.Clean;
            scenario.LastCalculatedAt = result.CalculatedAt;
            await _results.UpsertAsync(result, cancellationToken);
            return OperationResult<ForecastResult>.Ok(result);
        }
        catch (Exception ex)
        {
            scenario.RecalculationStatus = RecalculationStatus.Failed;
            return OperationResult<ForecastResult>.Fail(ex.Message);
        }
    }
}
