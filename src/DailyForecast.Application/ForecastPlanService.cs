/*
 * Lists an organisation's plans that are not archived, and saves a plan through the injected
 * repository only after it passes validation. Validation runs every check rather than stopping at
 * the first failure, so a rejected save returns all of its messages together.
 */
using DailyForecast.Domain;
using DailyForecast.Shared;

namespace DailyForecast.Application;

public sealed class ForecastPlanService
{
    private readonly IRepository<ForecastPlan> _plans;

    public ForecastPlanService(IRepository<ForecastPlan> plans) => _plans = plans;

    public Task<List<ForecastPlan>> GetPlansAsync(Guid organisationId, CancellationToken cancellationToken = default)
        => _plans.GetAsync(plan => plan.OrganisationId == organisationId && !plan.IsArchived, cancellationToken);

    public async Task<OperationResult<ForecastPlan>> SaveAsync(ForecastPlan plan, CancellationToken cancellationToken = default)
    {
        var errors = ValidatePlan(plan);
        if (errors.Count > 0) return OperationResult<ForecastPlan>.Fail("Plan validation failed.", errors);
        var saved = await _plans.UpsertAsync(plan, cancellationToken);
        return OperationResult<ForecastPlan>.Ok(saved);
    }

    private static List<string> ValidatePlan(ForecastPlan plan)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(plan.Name)) errors.Add("Plan name is required.");
        // Equal start and end dates fail as well, so a plan must end at least one day after it
        // starts.
        if (plan.EndDate <= plan.StartDate) errors.Add("Plan end date must be after start date.");
        // Both bounds are inclusive: 0 and 100 pass, while -1 or 100.5 fail.
        if (plan.DefaultVatRate is < 0 or > 100) errors.Add("VAT rate must be between 0 and 100.");
        return errors;
    }
}
