using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using Microsoft.Data.Sqlite;

namespace DailyForecast.Tests.Infrastructure;

/// <summary>A temporary SQLite file behind RelationalDocumentRepository, and stores built on it.</summary>
public sealed class TempSqliteWorkspace : IDisposable
{
    public string FilePath { get; } = Path.Combine(Path.GetTempPath(), $"dailyforecast-{Guid.NewGuid():N}.db");

    public RelationalDocumentRepository<T> Repository<T>() where T : SolvoVik.Licensing.Domain.Document
        => new(new SqliteConnectionFactory(new DatabaseProviderOptions { ConnectionString = $"Data Source={FilePath}" }));

    /// <summary>A fresh store over fresh repositories, as a new start of the app would build it.</summary>
    public async Task<ForecastWorkspaceStore> StartStoreAsync()
    {
        var store = new ForecastWorkspaceStore(new ForecastCalculationEngine(), Repository<Organisation>(), Repository<ForecastPlan>(),
            Repository<ForecastScenario>(), Repository<ForecastResult>(), Repository<AuditEntry>());
        await store.InitialiseAsync();
        return store;
    }

    public async Task<ForecastScenario> StoredScenarioAsync(Guid id) => (await Repository<ForecastScenario>().GetByIdAsync(id))!;

    /// <summary>The newest stored result of a scenario (results are appended, one per calculation).</summary>
    public async Task<ForecastResult> StoredResultAsync(Guid scenarioId)
        => (await Repository<ForecastResult>().GetAsync(r => r.ScenarioId == scenarioId)).OrderBy(r => r.CalculatedAt).Last();

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(FilePath);
    }
}
