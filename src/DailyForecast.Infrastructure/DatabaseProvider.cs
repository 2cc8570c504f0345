/*
 * Identifies a backend; relational factories report SQLite or SqlServer through this.
 */
namespace DailyForecast.Infrastructure;

public enum DatabaseProvider
{
    SQLite,
    SqlServer,
    MongoDb
}
