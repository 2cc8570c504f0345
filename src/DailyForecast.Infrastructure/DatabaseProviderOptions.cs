/*
 * Holds the database provider choice and connection settings, and saves them as indented JSON
 * under a database property in the user's local application data folder. DatabaseProviderOptions
 * turns a stored, possibly protected connection string into a usable one. DatabaseSettingsStore
 * starts from a copy of the injected options. Its SaveAsync trims the input, optionally protects
 * it, writes the file and then swaps Current.
 */
using System.Text.Json;

namespace DailyForecast.Infrastructure;

public sealed class DatabaseProviderOptions
{
    /// <summary>
    /// EffectiveConnectionString expands this token; for example, %LOCALAPPDATA% becomes the user's
    /// local application data folder.
    /// </summary>
    public const string DefaultSqliteConnectionString = @"Data Source=%LOCALAPPDATA%\DailyForecast\dailyForecast.db";

    public DatabaseProvider Provider { get; set; }

    public string ConnectionString { get; set; } = DefaultSqliteConnectionString;

    public string DatabaseName { get; set; } = "dailyForecast";

    public bool ConnectionStringProtected { get; set; }

    /// <summary>
    /// Decrypts first and then expands environment variables, so %...% tokens inside a protected
    /// value are resolved after decryption.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveConnectionString => ExpandEnvironmentVariables(
        ConnectionStringProtector.UnprotectIfNeeded(ConnectionString));

    private static string ExpandEnvironmentVariables(string value) => Environment.ExpandEnvironmentVariables(value);
}

public sealed class DatabaseSettingsStore(DatabaseProviderOptions options)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public DatabaseProviderOptions Current { get; private set; } = Clone(options);

    public async Task SaveAsync(DatabaseProvider provider, string connectionString, string databaseName, bool protectConnectionString = true)
    {
        // The flag records what the caller asked for, while display and editing decide by the
        // prefix through IsProtected. A blank database name falls back to dailyForecast.
        var normalised = new DatabaseProviderOptions
        {
            Provider = provider,
            ConnectionString = protectConnectionString
                ? ConnectionStringProtector.Protect(connectionString.Trim())
                : connectionString.Trim(),
            ConnectionStringProtected = protectConnectionString,
            DatabaseName = string.IsNullOrWhiteSpace(databaseName) ? "dailyForecast" : databaseName.Trim()
        };

        var path = GetSettingsFilePath();
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(new DatabaseSettingsFile(normalised), JsonOptions);
        await File.WriteAllTextAsync(path, json);
        // Current changes only after the file write succeeds.
        Current = normalised;
    }

    public static string GetSettingsFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DailyForecast",
        "database-settings.json");

    public string DisplayConnectionString => ConnectionStringProtector.IsProtected(Current.ConnectionString)
        ? "Protected connection string"
        : Current.ConnectionString;

    /// <summary>
    /// The value is decrypted but not environment-expanded, so editing shows %LOCALAPPDATA% rather
    /// than a resolved path.
    /// </summary>
    public string EffectiveConnectionStringForEditing => ConnectionStringProtector.IsProtected(Current.ConnectionString)
        ? ConnectionStringProtector.UnprotectIfNeeded(Current.ConnectionString)
        : Current.ConnectionString;

    private static DatabaseProviderOptions Clone(DatabaseProviderOptions source) => new()
    {
        Provider = source.Provider,
        ConnectionString = source.ConnectionString,
        DatabaseName = source.DatabaseName,
        ConnectionStringProtected = source.ConnectionStringProtected
    };

    private sealed class DatabaseSettingsFile(DatabaseProviderOptions database)
    {
        public DatabaseProviderOptions Database { get; set; } = database;
    }
}
