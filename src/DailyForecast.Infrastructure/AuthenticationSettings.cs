/*
 * Holds the sign-in settings for the AzureAd and Authentication configuration sections, saves them
 * as indented JSON in the user's local application data folder, and converts them to flat
 * configuration keys. Stored identifiers and role names may carry the dpapi: prefix, and the
 * Effective properties decrypt them on every read. AuthenticationSettingsStore starts from a copy
 * of the injected options. SaveAsync normalises input, protects it on Windows, writes the file and
 * then replaces Current. FromConfiguration and ToConfiguration convert between raw configuration
 * strings and these options.
 */
using System.IO;
using System.Text.Json;

namespace DailyForecast.Infrastructure;

/// <summary>
/// The raw properties hold values as stored, possibly protected, while the JSON-ignored Effective
/// properties expose the plain text.
/// </summary>
public sealed class AuthenticationSettingsOptions
{
    public const string DefaultInstance = "https://login.microsoftonline.com/";
    public const string DefaultCallbackPath = "/signin-oidc";
    public const string DefaultSignedOutCallbackPath = "/signout-callback-oidc";
    public const string DefaultUserRole = "ForecastUser";
    public const string DefaultAdminRole = "ForecastAdmin";

    public string Instance { get; set; } = DefaultInstance;

    public string Domain { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string CallbackPath { get; set; } = DefaultCallbackPath;

    public string SignedOutCallbackPath { get; set; } = DefaultSignedOutCallbackPath;

    public string RequiredRoleUser { get; set; } = DefaultUserRole;

    public string RequiredRoleAdmin { get; set; } = DefaultAdminRole;

    /// <summary>
    /// Sign-in counts as enabled only when the decrypted tenant id is not blank. It is left out of
    /// JSON because it is derived.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Enabled => !string.IsNullOrWhiteSpace(EffectiveTenantId);

    public bool LogTokenValidatedEvents { get; set; }

    /// <summary>
    /// SaveAsync sets this from the platform, while FromConfiguration sets it from a parsed string.
    /// </summary>
    public bool SettingsProtected { get; set; }

    /// <summary>
    /// Each Effective getter decrypts on every access and is ignored by JSON, so the plain values
    /// are never part of this class's serialised form.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveDomain => ConnectionStringProtector.UnprotectIfNeeded(Domain);

    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveTenantId => ConnectionStringProtector.UnprotectIfNeeded(TenantId);

    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveClientId => ConnectionStringProtector.UnprotectIfNeeded(ClientId);

    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveRequiredRoleUser => ConnectionStringProtector.UnprotectIfNeeded(RequiredRoleUser);

    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveRequiredRoleAdmin => ConnectionStringProtector.UnprotectIfNeeded(RequiredRoleAdmin);
}

public sealed class AuthenticationSettingsStore(AuthenticationSettingsOptions options)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Current is a copy, so later changes to the injected options and to Current stay independent
    /// of each other.
    /// </summary>
    public AuthenticationSettingsOptions Current { get; private set; } = Clone(options);

    public async Task SaveAsync(
        string? domain,
        string? tenantId,
        string? clientId,
        string? requiredRoleUser,
        string? requiredRoleAdmin,
        bool logTokenValidatedEvents)
    {
        // Instance and both callback paths are reset to their defaults on every save; only
        // identifiers, roles and the logging flag come from the caller. Roles are normalised
        // before protection, so a blank user role becomes ForecastUser and is then encrypted.
        var normalised = new AuthenticationSettingsOptions
        {
            Instance = AuthenticationSettingsOptions.DefaultInstance,
            Domain = Protect(NormaliseOptional(domain)),
            TenantId = Protect(NormaliseOptional(tenantId)),
            ClientId = Protect(NormaliseOptional(clientId)),
            CallbackPath = AuthenticationSettingsOptions.DefaultCallbackPath,
            SignedOutCallbackPath = AuthenticationSettingsOptions.DefaultSignedOutCallbackPath,
            RequiredRoleUser = Protect(NormaliseRole(requiredRoleUser, AuthenticationSettingsOptions.DefaultUserRole)),
            RequiredRoleAdmin = Protect(NormaliseRole(requiredRoleAdmin, AuthenticationSettingsOptions.DefaultAdminRole)),
            LogTokenValidatedEvents = logTokenValidatedEvents,
            SettingsProtected = OperatingSystem.IsWindows()
        };

        // Creates the DailyForecast folder if it is absent, then overwrites any previous file.
        var path = GetSettingsFilePath();
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(ToFile(normalised), JsonOptions);
        await File.WriteAllTextAsync(path, json);
        // Current is replaced only after the write completes, so a failed write leaves the
        // previous settings in effect.
        Current = normalised;
    }

    public static string GetSettingsFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DailyForecast",
        "authentication-settings.json");

    /// <summary>
    /// These return decrypted values for pre-filling an edit form. On platforms other than Windows,
    /// a protected value makes these getters throw.
    /// </summary>
    public string EffectiveDomainForEditing => Current.EffectiveDomain;

    public string EffectiveTenantIdForEditing => Current.EffectiveTenantId;

    public string EffectiveClientIdForEditing => Current.EffectiveClientId;

    public string EffectiveRequiredRoleUserForEditing => Current.EffectiveRequiredRoleUser;

    public string EffectiveRequiredRoleAdminForEditing => Current.EffectiveRequiredRoleAdmin;

    /// <summary>
    /// Builds options from raw configuration strings without protecting them, so values that
    /// already carry the prefix stay encrypted. A boolean is true only for text that bool.TryParse
    /// reads as true, such as True or true. Anything else, including null, gives false.
    /// </summary>
    public static AuthenticationSettingsOptions FromConfiguration(
        string? instance,
        string? domain,
        string? tenantId,
        string? clientId,
        string? callbackPath,
        string? signedOutCallbackPath,
        string? requiredRole,
        string? requiredRoleUser,
        string? requiredRoleAdmin,
        string? logTokenValidatedEvents,
        string? settingsProtected)
    {
        // The single RequiredRole value is the fallback for RequiredRoleUser. For example,
        // RequiredRole Planner with no RequiredRoleUser gives Planner; with neither set, the role
        // falls back to ForecastUser.
        var legacyRole = NormaliseRole(requiredRole, AuthenticationSettingsOptions.DefaultUserRole);
        return new AuthenticationSettingsOptions
        {
            Instance = NormaliseUrl(instance),
            Domain = NormaliseOptional(domain),
            TenantId = NormaliseOptional(tenantId),
            ClientId = NormaliseOptional(clientId),
            CallbackPath = string.IsNullOrWhiteSpace(callbackPath) ? AuthenticationSettingsOptions.DefaultCallbackPath : callbackPath.Trim(),
            SignedOutCallbackPath = string.IsNullOrWhiteSpace(signedOutCallbackPath) ? AuthenticationSettingsOptions.DefaultSignedOutCallbackPath : signedOutCallbackPath.Trim(),
            RequiredRoleUser = NormaliseRole(requiredRoleUser, legacyRole),
            RequiredRoleAdmin = NormaliseRole(requiredRoleAdmin, AuthenticationSettingsOptions.DefaultAdminRole),
            LogTokenValidatedEvents = bool.TryParse(logTokenValidatedEvents, out var log) && log,
            SettingsProtected = bool.TryParse(settingsProtected, out var protectedFlag) && protectedFlag
        };
    }

    /// <summary>
    /// Flattens the options into colon-separated keys. Role and identifier values are decrypted
    /// first, so consumers receive plain text.
    /// </summary>
    public static Dictionary<string, string?> ToConfiguration(AuthenticationSettingsOptions options)
    {
        // Normalising after decryption means a blank stored role still yields the default, and an
        // overlong one is cut to 128 characters.
        var userRole = NormaliseRole(options.EffectiveRequiredRoleUser, AuthenticationSettingsOptions.DefaultUserRole);
        var adminRole = NormaliseRole(options.EffectiveRequiredRoleAdmin, AuthenticationSettingsOptions.DefaultAdminRole);
        return new()
        {
            ["Authentication:Enabled"] = options.Enabled.ToString(),
            ["Authentication:RequiredRole"] = userRole,
            ["Authentication:RequiredRoleUser"] = userRole,
            ["Authentication:RequiredRoleAdmin"] = adminRole,
            ["Authentication:LogTokenValidatedEvents"] = options.LogTokenValidatedEvents.ToString(),
            ["Authentication:SettingsProtected"] = options.SettingsProtected.ToString(),
            ["AzureAd:Instance"] = NormaliseUrl(options.Instance),
            ["AzureAd:Domain"] = options.EffectiveDomain,
            ["AzureAd:TenantId"] = options.EffectiveTenantId,
            ["AzureAd:ClientId"] = options.EffectiveClientId,
            ["AzureAd:CallbackPath"] = string.IsNullOrWhiteSpace(options.CallbackPath) ? AuthenticationSettingsOptions.DefaultCallbackPath : options.CallbackPath,
            ["AzureAd:SignedOutCallbackPath"] = string.IsNullOrWhiteSpace(options.SignedOutCallbackPath) ? AuthenticationSettingsOptions.DefaultSignedOutCallbackPath : options.SignedOutCallbackPath
        };
    }

    /// <summary>
    /// Maps the options to the nested file shape. RequiredRole is written with the user role, so
    /// both keys read back the same value.
    /// </summary>
    private static AuthenticationSettingsFile ToFile(AuthenticationSettingsOptions options) => new()
    {
        AzureAd = new()
        {
            Instance = options.Instance,
            Domain = options.Domain,
            TenantId = options.TenantId,
            ClientId = options.ClientId,
            CallbackPath = options.CallbackPath,
            SignedOutCallbackPath = options.SignedOutCallbackPath
        },
        Authentication = new()
        {
            RequiredRole = options.RequiredRoleUser,
            RequiredRoleUser = options.RequiredRoleUser,
            RequiredRoleAdmin = options.RequiredRoleAdmin,
            LogTokenValidatedEvents = options.LogTokenValidatedEvents,
            SettingsProtected = options.SettingsProtected
        }
    };

    /// <summary>
    /// On other platforms values are stored as plain text, which matches SaveAsync setting
    /// SettingsProtected to false there.
    /// </summary>
    private static string Protect(string value) => OperatingSystem.IsWindows() ? ConnectionStringProtector.Protect(value) : value;

    private static AuthenticationSettingsOptions Clone(AuthenticationSettingsOptions source) => new()
    {
        Instance = source.Instance,
        Domain = source.Domain,
        TenantId = source.TenantId,
        ClientId = source.ClientId,
        CallbackPath = source.CallbackPath,
        SignedOutCallbackPath = source.SignedOutCallbackPath,
        RequiredRoleUser = source.RequiredRoleUser,
        RequiredRoleAdmin = source.RequiredRoleAdmin,
        LogTokenValidatedEvents = source.LogTokenValidatedEvents,
        SettingsProtected = source.SettingsProtected
    };

    private static string NormaliseOptional(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Trims the input, applies the fallback when it is blank, and caps plain names at 128
    /// characters. For example, a 200-character role keeps its first 128 characters.
    /// </summary>
    private static string NormaliseRole(string? value, string fallback)
    {
        var result = (value ?? string.Empty).Trim();
        // Protected text is returned unchanged, because cutting the Base64 ciphertext would make
        // it impossible to decrypt.
        if (ConnectionStringProtector.IsProtected(result))
        {
            return result;
        }

        return string.IsNullOrWhiteSpace(result) ? fallback : result[..Math.Min(result.Length, 128)];
    }

    /// <summary>
    /// A blank instance falls back to the default sign-in authority; any other text is only
    /// trimmed.
    /// </summary>
    private static string NormaliseUrl(string? value)
    {
        var result = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(result) ? AuthenticationSettingsOptions.DefaultInstance : result;
    }

    /// <summary>
    /// These private classes give the saved JSON its two sections, written with web defaults as
    /// camelCase properties.
    /// </summary>
    private sealed class AuthenticationSettingsFile
    {
        public AzureAdSettingsFile AzureAd { get; set; } = new();
        public AuthenticationSettingsFileSection Authentication { get; set; } = new();
    }

    private sealed class AzureAdSettingsFile
    {
        public string Instance { get; set; } = AuthenticationSettingsOptions.DefaultInstance;
        public string Domain { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string CallbackPath { get; set; } = AuthenticationSettingsOptions.DefaultCallbackPath;
        public string SignedOutCallbackPath { get; set; } = AuthenticationSettingsOptions.DefaultSignedOutCallbackPath;
    }

    private sealed class AuthenticationSettingsFileSection
    {
        public string RequiredRole { get; set; } = AuthenticationSettingsOptions.DefaultUserRole;
        public string RequiredRoleUser { get; set; } = AuthenticationSettingsOptions.DefaultUserRole;
        public string RequiredRoleAdmin { get; set; } = AuthenticationSettingsOptions.DefaultAdminRole;
        public bool LogTokenValidatedEvents { get; set; }
        public bool SettingsProtected { get; set; }
    }
}
