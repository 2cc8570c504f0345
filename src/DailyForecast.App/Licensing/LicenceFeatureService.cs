/*
 * Reads a licence entitlement once, as JSON from configuration, and turns it into flags, display
 * text, activation counts and an upgrade link. Most properties fall back to configuration values
 * or fixed defaults when no entitlement was supplied or it failed to parse. The GetInt, GetDecimal
 * and GetBool lookups all go through GetValue into the entitlement's Features dictionary. They
 * accept either JsonElement values or other objects read via ToString.
 */
using SolvoVik.Licensing.Application;
using SolvoVik.Licensing.Domain;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace DailyForecast.App.Licensing;

public sealed class LicenceFeatureService : ILicenceFeatureService
{
    private IConfiguration _configuration;
    private readonly LicenceEntitlementDto? _entitlement;

    public LicenceFeatureService(IConfiguration configuration)
    {
        _configuration = configuration;
        // Parsed only here, so configuration changes after construction do not alter the
        // entitlement, though configuration-backed properties are read fresh on each access.
        _entitlement = ReadEntitlement(_configuration);
    }

    public bool HasEntitlement => _entitlement is not null;
    /// <summary>
    /// True for a free-trial licence model or a plan named "Free"; with no entitlement PlanName is
    /// "Unlicensed", so this is false.
    /// </summary>
    public bool IsTrial => _entitlement?.LicenceModel.Equals(LicenceModel.FreeTrial.ToString(), StringComparison.OrdinalIgnoreCase) == true ||
        PlanName.Equals("Free", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is restricted when the status lies between
    /// Expired and Revoked inclusive, or when the grace time has passed; a null grace time compares
    /// false.
    /// </summary>
    public bool IsRestricted => _entitlement is not null &&
        _entitlement.Status is >= LicenceValidationStatus.Expired and <= LicenceValidationStatus.Revoked ||
        _entitlement?.OfflineGraceExpiresAtUtc < DateTime.UtcNow;
    public string PlanName => _entitlement?.PlanName ?? "Unlicensed";
    /// <summary>
    /// Checks run in order, so a restricted trial still shows the trial message.
    /// </summary>
    public string Message => !HasEntitlement
        ? "No desktop licence entitlement was supplied."
        : IsTrial
            ? _configuration["Licensing:Desktop:Message"] ?? "Trial entitlement verified."
            : IsRestricted
                ? "Licence entitlement is restricted."
                : "Licence entitlement verified.";
    public string LicenceKey => _configuration["Licensing:Desktop:LicenceKey"] ?? string.Empty;
    public string ProductCode => _entitlement?.ProductCode ?? _configuration["Licensing:Desktop:ProductCode"] ?? "DAILYFORECAST";
    public string MachineSignature => _entitlement?.MachineSignature ?? _configuration["Licensing:Desktop:MachineSignature"] ?? string.Empty;
    /// <summary>
    /// Clamped so callers never see a negative count or a limit below one, even with no
    /// entitlement.
    /// </summary>
    public int ActiveMachineActivations => Math.Max(0, _entitlement?.ActiveMachineActivations ?? 0);
    public int MachineActivationLimit => Math.Max(1, _entitlement?.MachineActivationLimit ?? 1);

    public string UpgradeUrl
    {
        get
        {
            // The general key wins over the desktop-specific one; a blank value from either falls
            // through to the built-in landing address.
            var shopBaseUrl = _configuration["Licensing:ShopBaseUrl"] ?? _configuration["Licensing:Desktop:ShopBaseUrl"];

            if (string.IsNullOrWhiteSpace(shopBaseUrl))
            {
                shopBaseUrl = "https://forecaster.example/upgradelanding";
            }

            var landingUrl = ToUpgradeLandingUrl(shopBaseUrl);
            var separator = landingUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
            // The product code, machine signature and plan are escaped and appended as pc, ms and
            // p, joined with & when the landing address already holds a query.
            return $"{landingUrl}{separator}pc={Uri.EscapeDataString(ProductCode)}&ms={Uri.EscapeDataString(MachineSignature)}&p={Uri.EscapeDataString(PlanName)}";
        }
    }

    public int GetInt(string key, int fallback)
    {
        var value = GetValue(key);

        if (value is null)
        {
            return fallback;
        }

        if (value is JsonElement element)
        {
            // A JSON number that fits Int32 is used directly; otherwise its text is parsed, so a
            // string "42" gives 42 while 12.5 gives the fallback.
            return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var parsed)
                ? parsed
                : int.TryParse(element.ToString(), out parsed)
                    ? parsed
                    : fallback;
        }

        return int.TryParse(value.ToString(), out var parsedValue)
            ? parsedValue
            : fallback;
    }

    public decimal GetDecimal(string key, decimal fallback)
    {
        var value = GetValue(key);

        if (value is null)
        {
            return fallback;
        }

        if (value is JsonElement element)
        {
            // Same pattern as GetInt, using decimal parsing for both the number and the text path.
            return element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var parsed)
                ? parsed
                : decimal.TryParse(element.ToString(), out parsed)
                    ? parsed
                    : fallback;
        }

        return decimal.TryParse(value.ToString(), out var parsedValue)
            ? parsedValue
            : fallback;
    }

    public bool GetBool(string key, bool fallback)
    {
        var value = GetValue(key);

        if (value is null)
        {
            return fallback;
        }

        if (value is JsonElement element)
        {
            // Only real JSON booleans map directly; text goes through bool.TryParse, which ignores
            // case, so "TRUE" works but "1" returns the fallback.
            return element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => bool.TryParse(element.ToString(), out var parsed) ? parsed : fallback
            };
        }

        return bool.TryParse(value.ToString(), out var parsedValue)
            ? parsedValue
            : fallback;
    }

    private object? GetValue(string key)
    {
        // Null both when there is no entitlement and when the key is missing, so callers cannot
        // tell those cases apart.
        return _entitlement?.Features.TryGetValue(key, out var value) == true
            ? value
            : null;
    }

    private static string ToUpgradeLandingUrl(string shopBaseUrl)
    {
        // Trailing slashes are removed first, so a base ending "/upgrade/" becomes
        // ".../upgradelanding" rather than gaining a second segment.
        var normalizedBaseUrl = shopBaseUrl.TrimEnd('/');

        if (normalizedBaseUrl.EndsWith("/upgradelanding", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedBaseUrl;
        }

        if (normalizedBaseUrl.EndsWith("/upgrade", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedBaseUrl[..^"/upgrade".Length] + "/upgradelanding";
        }

        return normalizedBaseUrl + "/upgradelanding";
    }

    private static LicenceEntitlementDto? ReadEntitlement(IConfiguration configuration)
    {
        var json = configuration["Licensing:Desktop:EntitlementJson"];

        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Web defaults match property names case-insensitively and expect camelCase.
            return JsonSerializer.Deserialize<LicenceEntitlementDto>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch
        {
            // Any parse failure is swallowed, so malformed JSON behaves exactly like no
            // entitlement.
            return null;
        }
    }
}
