/*
 * Builds five made-up forecasts for the days after a start date, each with a random temperature
 * and an independently random summary, returned as an already-completed task.
 */
namespace DailyForecast.App.Data;

public class WeatherForecastService
{
    private static readonly string[] Summaries = new[]
    {
            "Freezing", "Bracing", "Chilly", "Cool", "Mild", "Warm", "Balmy", "Hot", "Sweltering", "Scorching"
        };

    public Task<WeatherForecast[]> GetForecastAsync(DateOnly startDate)
    {
        // Range(1, 5) covers startDate+1 to startDate+5, and Next(-20, 55) yields -20 to 54
        // inclusive.
        return Task.FromResult(Enumerable.Range(1, 5).Select(index => new WeatherForecast
        {
            Date = startDate.AddDays(index),
            TemperatureC = Random.Shared.Next(-20, 55),
            Summary = Summaries[Random.Shared.Next(Summaries.Length)]
        }).ToArray());
    }
}
