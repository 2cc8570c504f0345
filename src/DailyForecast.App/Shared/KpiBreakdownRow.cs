namespace DailyForecast.App.Shared;

/// <summary>One labelled amount in a KPI breakdown dialog.</summary>
public sealed record KpiBreakdownRow(string Label, decimal Amount);
