/*
 * Tests SQLite-backed persistence and the JSON settings files against throwaway storage. The first
 * class uses a TempSqliteWorkspace and opens a fresh repository for each reload, so every
 * assertion checks data read back from storage rather than from an object still in memory. The
 * second class points XDG_DATA_HOME at a new temp folder and saves database and authentication
 * settings. It then parses the written JSON directly and passes the raw values back through the
 * stores' own static readers. That environment variable is process-wide, so the class joins a
 * collection with parallel runs disabled and restores the variable and folder in a finally block.
 */
using System.Text.Json;
using DailyForecast.Domain;
using DailyForecast.Infrastructure;

namespace DailyForecast.Tests.Infrastructure;

public sealed class SettingsAndRepositoryTests
{
    [Fact]
    public async Task ApplicationPreferencesStore_SavesAndReloadsCurrencySymbolAndTaxName()
    {
        using var db = new TempSqliteWorkspace();
        // The symbol is saved with padding on both sides, and the reload must return it trimmed to
        // "€". The tax name has no padding and must come back unchanged.
        await new ApplicationPreferencesStore(db.Repository<ApplicationPreferences>()).SaveAsync(" € ", "GST");
        // A second store over a new repository instance is initialised on its own, so the values
        // asserted next can only have come from the database.
        var reloaded = new ApplicationPreferencesStore(db.Repository<ApplicationPreferences>());
        await reloaded.InitialiseAsync();
        Assert.Equal(("€", "GST"), (reloaded.CurrencySymbol, reloaded.IndirectTaxName));
        // Exactly one preferences record must exist after a save followed by an initialise, so
        // initialising does not insert a duplicate.
        Assert.Equal(1, await db.Repository<ApplicationPreferences>().CountAsync(_ => true));
    }

    [Fact]
    public async Task RelationalDocumentRepository_UpsertsGetsFiltersCountsAndDeletes_WithComponentSubclasses()
    {
        using var db = new TempSqliteWorkspace();
        var repository = db.Repository<ForecastScenario>();
        var date = new DateOnly(2026, 5, 1);
        // Holds one component of each subclass, so the round trip checks that every concrete type
        // keeps its own fields, including the nested override list on the one-off event.
        var scenario = new ForecastScenario
        {
            Name = "A", StartDate = date, EndDate = date.AddYears(1),
            Components =
            [
                new RevenueStreamComponent { Amount = 10m, Frequency = Frequency.Quarterly },
                new ExpenseStreamComponent { Amount = 20m },
                new StaffCostComponent { GrossSalary = 30000m },
                new LoanComponent { Principal = 5000m },
                new AssetPurchaseComponent { PurchaseAmount = 900m },
                new FundingComponent { Amount = 1000m },
                new TaxLiabilityComponent { Amount = 40m },
                new OneOffEventComponent { Amount = 50m, CashDirection = CashDirection.In, EventDate = date, OccurrenceOverrides = [new() { Date = date, Amount = 45m }] }
            ]
        };
        await repository.UpsertAsync(scenario);
        // Scenario B is the only baseline, which gives the filter and the count something to tell
        // apart.
        await repository.UpsertAsync(new ForecastScenario { Name = "B", IsBaseline = true });
        scenario.Name = "A2";
        // A second upsert of the same instance after the rename must update in place; the count of
        // 2 further down confirms nothing was added.
        await repository.UpsertAsync(scenario);

        var loaded = (await db.Repository<ForecastScenario>().GetByIdAsync(scenario.Id))!;
        Assert.Equal("A2", loaded.Name);
        // Compares (type, Id) pairs in sequence, so the loaded list must keep each component's
        // subclass and the original order; the index-based IsType checks below rely on that order.
        Assert.Equal(scenario.Components.Select(c => (c.GetType(), c.Id)), loaded.Components.Select(c => (c.GetType(), c.Id)));
        Assert.Equal(Frequency.Quarterly, Assert.IsType<RevenueStreamComponent>(loaded.Components[0]).Frequency);
        Assert.Equal(30000m, Assert.IsType<StaffCostComponent>(loaded.Components[2]).GrossSalary);
        var oneOff = Assert.IsType<OneOffEventComponent>(loaded.Components[7]);
        // The override amount of 45 must survive separately from the base amount of 50 set on the
        // same component.
        Assert.Equal((CashDirection.In, date, 45m), (oneOff.CashDirection, oneOff.EventDate, oneOff.OccurrenceOverrides.Single().Amount));

        Assert.Equal(2, await repository.CountAsync(_ => true));
        Assert.Equal("B", Assert.Single(await repository.GetAsync(item => item.IsBaseline)).Name);
        // Deleting A leaves only B, so the lookup returns null and the count falls from 2 to 1.
        await repository.DeleteAsync(scenario.Id);
        Assert.Null(await repository.GetByIdAsync(scenario.Id));
        Assert.Equal(1, await repository.CountAsync(_ => true));
    }
}

/// <summary>The settings stores write under LocalApplicationData, pointed at a temp folder through
/// XDG_DATA_HOME; nothing else may run meanwhile.</summary>
[CollectionDefinition(nameof(LocalApplicationDataCollection), DisableParallelization = true)]
public sealed class LocalApplicationDataCollection;

[Collection(nameof(LocalApplicationDataCollection))]
public sealed class SettingsFileStoreTests
{
    [Fact]
    public async Task DatabaseAndAuthenticationSettingsStores_WriteJsonFilesThatReadBack()
    {
        // A new Guid in the folder name keeps runs from sharing files with each other or with
        // leftovers.
        var folder = Path.Combine(Path.GetTempPath(), $"dailyforecast-data-{Guid.NewGuid():N}");
        // Kept so the finally block can put back the previous value, including null when it was
        // unset.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // GetFolderPath gives "" for a missing folder, which would put the files under the working directory.
        Directory.CreateDirectory(folder);
        try
        {
            var database = new DatabaseSettingsStore(new DatabaseProviderOptions());
            // Both the connection string and the database name are padded with spaces. The file is
            // expected to hold the trimmed string and the default name "dailyForecast". With
            // protectConnectionString false the string is written as plain text, so it can be
            // compared directly.
            await database.SaveAsync(DatabaseProvider.SqlServer, " Server=db;Database=x ", " ", protectConnectionString: false);
            // Confirms the settings path was built under the redirected folder, so the test never
            // writes into the real user profile.
            Assert.StartsWith(folder, DatabaseSettingsStore.GetSettingsFilePath());
            using var databaseJson = JsonDocument.Parse(await File.ReadAllTextAsync(DatabaseSettingsStore.GetSettingsFilePath()));
            var section = databaseJson.RootElement.GetProperty("database");
            Assert.Equal((int)DatabaseProvider.SqlServer, section.GetProperty("provider").GetInt32());
            Assert.Equal(("Server=db;Database=x", "dailyForecast"), (section.GetProperty("connectionString").GetString(), section.GetProperty("databaseName").GetString()));
            // Current reflects the save immediately, with the same trimming as the file.
            Assert.Equal("Server=db;Database=x", database.Current.EffectiveConnectionString);

            var authentication = new AuthenticationSettingsStore(new AuthenticationSettingsOptions());
            // The tenant is padded, and the reader is expected to trim it. No user role is passed,
            // so the reader should supply "ForecastUser", while "Admins" stays as given.
            await authentication.SaveAsync("contoso.com", " tenant-1 ", "client-1", "", "Admins", true);
            using var authenticationJson = JsonDocument.Parse(await File.ReadAllTextAsync(AuthenticationSettingsStore.GetSettingsFilePath()));
            // Reads one property under a top-level section as text. JsonElement.GetProperty throws
            // KeyNotFoundException when a key is absent, so every key listed below must be present
            // in the written file.
            string? Read(string part, string key) => authenticationJson.RootElement.GetProperty(part).GetProperty(key).ToString();
            // Passes the stored strings through FromConfiguration, so the file is checked by the
            // reader's parsing rather than by comparing the writer's output with itself.
            var read = AuthenticationSettingsStore.FromConfiguration(Read("azureAd", "instance"), Read("azureAd", "domain"), Read("azureAd", "tenantId"), Read("azureAd", "clientId"),
                Read("azureAd", "callbackPath"), Read("azureAd", "signedOutCallbackPath"), Read("authentication", "requiredRole"), Read("authentication", "requiredRoleUser"),
                Read("authentication", "requiredRoleAdmin"), Read("authentication", "logTokenValidatedEvents"), Read("authentication", "settingsProtected"));
            Assert.True(read.Enabled);
            Assert.Equal(("contoso.com", "tenant-1", "client-1", "ForecastUser", "Admins", true),
                (read.EffectiveDomain, read.EffectiveTenantId, read.EffectiveClientId, read.EffectiveRequiredRoleUser, read.EffectiveRequiredRoleAdmin, read.LogTokenValidatedEvents));
        }
        finally
        {
            // Runs in finally, so the variable is restored and the temp folder removed even when
            // an assertion above fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }
}
