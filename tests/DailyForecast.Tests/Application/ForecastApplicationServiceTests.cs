/*
 * Checks the application services over in-memory repositories and the real engine. Recalculation
 * saves a result and sets the scenario's status. The plan and scenario services validate before
 * saving and list only active items. Cloning copies components deeply, and comparison ranks
 * scenarios by their KPIs.
 */
using DailyForecast.Application;
using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using DailyForecast.Tests.Engine;

namespace DailyForecast.Tests.Application;

public sealed class ForecastApplicationServiceTests
{
    [Fact]
    public async Task RecalculateAsync_saves_the_result_and_marks_the_scenario_clean()
    {
        var results = new InMemoryRepository<ForecastResult>();
        // OneOff defaults to CashDirection.Out, so the opening 1000 less the 300 on 1 Feb gives
        // the closing balance of 700 checked below.
        var scenario = Forecast.Scenario("2025-01-01", "2025-03-31", 1000, Forecast.OneOff("2025-02-01", 300));

        var outcome = await new ForecastCalculationService(new ForecastCalculationEngine(), results).RecalculateAsync(Forecast.Plan(), scenario);

        Assert.True(outcome.Succeeded);
        // The repository hands back the very result instance that was saved.
        Assert.Same(outcome.Value, await results.GetByIdAsync(outcome.Value!.Id));
        Assert.Equal(700, outcome.Value.Kpis.ClosingBalance);
        Assert.Equal(RecalculationStatus.Clean, scenario.RecalculationStatus);
        // The scenario's timestamp is copied from the result, so both hold the same value.
        Assert.Equal(outcome.Value.CalculatedAt, scenario.LastCalculatedAt);
    }

    [Fact]
    public async Task RecalculateAsync_marks_a_failing_calculation_failed_and_saves_nothing()
    {
        var results = new InMemoryRepository<ForecastResult>();
        // Start and end are swapped, so validation fails before anything is calculated.
        var scenario = Forecast.Scenario("2025-03-31", "2025-01-01", 1000);

        var outcome = await new ForecastCalculationService(new ForecastCalculationEngine(), results).RecalculateAsync(Forecast.Plan(), scenario);

        Assert.False(outcome.Succeeded);
        Assert.StartsWith("Scenario end date must be after start date.", outcome.Message);
        Assert.Equal(RecalculationStatus.Failed, scenario.RecalculationStatus);
        // A failed run leaves the repository empty, so no stale result is stored.
        Assert.Equal(0, await results.CountAsync(_ => true));
    }

    [Fact]
    public async Task Plan_service_saves_a_valid_plan_and_lists_the_organisation_s_active_plans()
    {
        var plans = new InMemoryRepository<ForecastPlan>();
        var service = new ForecastPlanService(plans);
        var plan = Forecast.Plan(vat: 20);
        // The archived plan shares the organisation but is dropped from the list. The third plan
        // saved below gets its own new OrganisationId and is dropped for that reason.
        var archived = Forecast.Plan();
        archived.OrganisationId = plan.OrganisationId;
        archived.IsArchived = true;

        Assert.True((await service.SaveAsync(plan)).Succeeded);
        Assert.True((await service.SaveAsync(archived)).Succeeded);
        Assert.True((await service.SaveAsync(Forecast.Plan())).Succeeded);

        Assert.Equal([plan.Id], (await service.GetPlansAsync(plan.OrganisationId)).Select(p => p.Id));
    }

    [Fact]
    public async Task Scenario_service_saves_lists_and_clones_with_components()
    {
        var scenarios = new InMemoryRepository<ForecastScenario>();
        var service = new ForecastScenarioService(scenarios);
        var source = Forecast.Scenario("2025-01-01", "2025-12-31", 500,
            new RevenueStreamComponent { Name = "Sales", Amount = 900, Frequency = Frequency.Quarterly, Tags = ["core"] },
            Forecast.OneOff("2025-05-01", 250));
        // Set to Clean first so that the reset to Dirty by SaveAsync can be seen.
        source.RecalculationStatus = RecalculationStatus.Clean;
        var archived = Forecast.Scenario("2025-01-01", "2025-12-31", 0);
        // Both scenarios keep the default ForecastPlanId, so only ArchivedAt keeps this one out of
        // the listing checked at the end.
        archived.ArchivedAt = DateTime.UtcNow;

        var saved = await service.SaveAsync(source);
        await service.SaveAsync(archived);
        var clone = await service.CloneAsync(source, "Copy");

        Assert.True(saved.Succeeded);
        Assert.Equal(RecalculationStatus.Dirty, source.RecalculationStatus);
        Assert.NotEqual(source.Id, clone.Id);
        Assert.Equal(("Copy", RecalculationStatus.Dirty, 500m), (clone.Name, clone.RecalculationStatus, clone.OpeningBankBalance));
        var revenue = Assert.IsType<RevenueStreamComponent>(clone.Components[0]);
        // The cloned component keeps the source component's Id and concrete type, but it is a
        // separate object.
        Assert.Equal((source.Components[0].Id, 900m, Frequency.Quarterly), (revenue.Id, revenue.Amount, revenue.Frequency));
        Assert.NotSame(source.Components[0].Tags, revenue.Tags);
        Assert.Equal(["core"], revenue.Tags);
        Assert.Equal(250, Assert.IsType<OneOffEventComponent>(clone.Components[1]).Amount);
        Assert.Equal(new[] { source.Id, clone.Id }.Order(), (await service.GetScenariosAsync(source.ForecastPlanId)).Select(s => s.Id).Order());
    }

    [Fact]
    public async Task Invalid_plans_and_scenarios_are_refused_with_every_error_and_not_saved()
    {
        var plans = new InMemoryRepository<ForecastPlan>();
        // Three plan faults: a VAT rate above 100, a blank name and an end date equal to the
        // start.
        var plan = Forecast.Plan(vat: 100.5m);
        plan.Name = " ";
        plan.EndDate = plan.StartDate;
        var scenarios = new InMemoryRepository<ForecastScenario>();
        // Three scenario faults: the end before the start, an empty name and the lock.
        var scenario = Forecast.Scenario("2025-02-01", "2025-01-01", 0);
        scenario.Name = "";
        scenario.IsLocked = true;

        var planOutcome = await new ForecastPlanService(plans).SaveAsync(plan);
        var scenarioOutcome = await new ForecastScenarioService(scenarios).SaveAsync(scenario);

        // All faults are reported together rather than stopping at the first one.
        Assert.Equal(3, planOutcome.Errors.Count);
        Assert.Contains("VAT rate must be between 0 and 100.", planOutcome.Errors);
        Assert.Equal(3, scenarioOutcome.Errors.Count);
        Assert.Contains("Scenario cannot be edited while locked.", scenarioOutcome.Errors);
        Assert.False(planOutcome.Succeeded || scenarioOutcome.Succeeded);
        Assert.Equal(0, await plans.CountAsync(_ => true) + await scenarios.CountAsync(_ => true));
    }

    [Fact]
    public void Compare_ranks_best_closing_worst_lowest_and_earliest_overdraft()
    {
        (ForecastScenario, ForecastResult) Row(string name, decimal closing, decimal lowest, string? overdraft) =>
            (new ForecastScenario { Name = name }, new ForecastResult { Kpis = new ForecastKpis
            {
                ClosingBalance = closing, LowestBalance = lowest, FirstOverdraftDate = overdraft is null ? null : Forecast.D(overdraft)
            } });

        var comparison = new ScenarioComparisonService().Compare(
        [
            Row("Steady", 5000, 1000, null), Row("Growth", 9000, -2000, "2025-06-01"), Row("Slump", 1000, -500, "2025-03-01")
        ]);

        Assert.Equal(3, comparison.Rows.Count);
        // Growth has both the highest closing balance (9000) and the lowest balance (-2000), so it
        // is best and worst at once. The risk date is Slump's 1 March overdraft, which comes
        // before Growth's, and Steady never goes overdrawn.
        Assert.Equal(("Growth", "Growth", Forecast.D("2025-03-01")), (comparison.BestScenario, comparison.WorstScenario, comparison.LargestRiskDate));
    }
}
