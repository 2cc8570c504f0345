/*
 * Holds the connection string and database name that MongoDbContext uses, defaulting to a local
 * server on the standard port.
 */
namespace DailyForecast.Infrastructure;

public sealed class MongoDbOptions
{
    public string ConnectionString { get; set; } = "mongodb://localhost:27017";
    public string DatabaseName { get; set; } = "dailyForecast";
}
