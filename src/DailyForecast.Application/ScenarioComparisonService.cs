/*
 * Turns pairs of scenario and calculation result into comparison rows, then picks summary values
 * from those rows. Each row takes the scenario's id and name and copies KPI figures from the
 * paired result, with tax payments reported as TaxLiabilities.
 */
using DailyForecast.Domain;

namespace DailyForecast.Application;

public sealed class ScenarioComparisonService
{
    public ScenarioComparison Compare(IEnumerable<(ForecastScenario Scenario, ForecastResult Result)> scenarios)
    {
        var rows = scenarios.Select(item => new ScenarioComparisonRow
        {
            ScenarioId = item.Scenario.Id,
            Name = item.Scenario.Name,
            ClosingBalance = item.Result.Kpis.ClosingBalance,
            LowestBalance = item.Result.Kpis.LowestBalance,
            FirstOverdraftDate = item.Result.Kpis.FirstOverdraftDate,
            TotalRevenue = item.Result.Kpis.TotalRevenue,
            TotalExpenses = item.Result.Kpis.TotalExpenses,
            TaxLiabilities = item.Result.Kpis.TotalTaxPayments
        }).ToList();

        return new ScenarioComparison
        {
            Rows = rows,
            BestScenario = rows.MaxBy(r => r.ClosingBalance)?.Name ?? string.Empty,
            WorstScenario = rows.MinBy(r => r.LowestBalance)?.Name ?? string.Empty,
            LargestRiskDate = rows.Where(r => r.FirstOverdraftDate is not null).MinBy(r => r.FirstOverdraftDate)?.FirstOverdraftDate
        };
    }
}

public sealed class ScenarioComparison
{
    public List<ScenarioComparisonRow> Rows { get; set; } = new();
    public string BestScenario { get; set; } = string.Empty;
    public string WorstScenario { get; set; } = string.Empty;
    public DateOnly? LargestRiskDate { get; set; }
}

public sealed class ScenarioComparisonRow
{
    public Guid ScenarioId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal ClosingBalance { get; set; }
    public decimal LowestBalance { get; set; }
    public DateOnly? FirstOverdraftDate { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal TaxLiabilities { get; set; }
}
