/*
 * Gives bUnit component tests a shared context: each instance creates a temporary SQLite
 * workspace, builds a ForecastWorkspaceStore over its repositories and registers that store,
 * Radzen services and a preferences store with bUnit. The store is not initialised here, so tests
 * call InitialiseAsync themselves. Dispose tears down the bUnit context, then the database file.
 */
using System.Text.Json;
using Bunit;
using DailyForecast.Domain;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using DailyForecast.Tests.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Radzen;

namespace DailyForecast.Tests;

/// <summary>A bUnit context with Radzen, the real store over a temp SQLite file and the real preferences store.</summary>
public abstract class BunitStoreContext : IDisposable
{
    protected readonly TempSqliteWorkspace db = new();
    protected readonly BunitContext ctx = new();
    protected readonly ForecastWorkspaceStore store;

    protected BunitStoreContext()
    {
        // All repositories point at the same temporary file, so the store and preferences share
        // one database.
        store = new ForecastWorkspaceStore(new ForecastCalculationEngine(), db.Repository<Organisation>(), db.Repository<ForecastPlan>(),
            db.Repository<ForecastScenario>(), db.Repository<ForecastResult>(), db.Repository<AuditEntry>());
        // In loose mode, JavaScript calls without a setup return defaults instead of failing the
        // test.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Radzen charts receive a fixed 600 by 300 rectangle as their size.
        ctx.JSInterop.Setup<Radzen.Blazor.Rendering.Rect>("Radzen.createChart", _ => true).SetResult(new Radzen.Blazor.Rendering.Rect { Width = 600, Height = 300 });
        ctx.Services.AddRadzenComponents();
        // The test's own store instance is registered, so components see the same state the test
        // changes.
        ctx.Services.AddSingleton(store);
        ctx.Services.AddSingleton(new ApplicationPreferencesStore(db.Repository<ApplicationPreferences>()));
    }

    /// <summary>Configuration for the real licence services: an entitlement of this model with these features (no model: no entitlement), and an optional licensing API address.</summary>
    protected static IConfiguration LicenceConfiguration(string? model, string? apiBaseUrl, (string Key, object Value)[] features)
    {
        // With no model the entitlement setting stays null.
        var entitlement = model is null ? null : JsonSerializer.Serialize(new
        {
            productCode = "DAILYFORECAST", planName = "Starter", licenceModel = model, status = 0,
            offlineGraceExpiresAtUtc = DateTime.UtcNow.AddDays(1), features = features.ToDictionary(f => f.Key, f => f.Value)
        });
        return new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Licensing:Desktop:EntitlementJson"] = entitlement,
            ["Licensing:ApiBaseUrl"] = apiBaseUrl,
        }).Build();
    }

    public void Dispose()
    {
        ctx.Dispose();
        db.Dispose();
    }
}
