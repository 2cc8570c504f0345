/*
 * Holds the desktop licence state, the licensing settings bound from configuration, and the public
 * keys used to check signed entitlements. A newly created state starts as an unverified Free-plan
 * entitlement marked Valid with 30 days of offline grace, so it is already usable before any
 * licensing call succeeds.
 */
using SolvoVik.Licensing.Application;
using SolvoVik.Licensing.Domain;

namespace DailyForecast.WpfHybrid.Licensing;

internal sealed class DesktopLicenceState
{
    public string? LicenceKey { get; set; }
    public string? SignedEntitlement { get; set; }
    public bool IsVerified { get; set; }
    public bool IsOnline { get; set; }

    /// <summary>
    /// True when the entitlement was verified or its status is Valid; the default entitlement below
    /// is Valid, so a freshly constructed state counts as usable.
    /// </summary>
    public bool IsUsable => IsVerified || Entitlement.Status == LicenceValidationStatus.Valid;

    public List<TrustedDesktopPublicKey> TrustedPublicKeys { get; set; } = [];

    /// <summary>
    /// Default until a resolved state replaces it; First throws if the seed plans contain no plan
    /// named Free.
    /// </summary>
    public LicenceEntitlementDto Entitlement { get; set; } = new LicenceEntitlementDto
    {
        ProductCode = "DAILYFORECAST",
        LicenceModel = "FreeTrial",
        PlanName = "Unconfigured",
        Status = LicenceValidationStatus.Valid,
        IssuedAtUtc = DateTime.UtcNow,
        ValidatedAtUtc = DateTime.UtcNow,
        OfflineGraceExpiresAtUtc = DateTime.UtcNow.AddDays(30),
        MachineSignature = string.Empty,
        MachineActivationLimit = 1,
        Features = DailyForecastSeedPlans.Plans.First(plan => plan.Name == "Free").Features
    };

    public string Source { get; set; } = "Local";
    public string Message { get; set; } = "Licensing API is not configured.";
}

internal sealed class DesktopLicensingOptions
{
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string ProductCode { get; set; } = "DAILYFORECAST";
    public string ProductSalt { get; set; } = "DailyForecast.Desktop";
    public string? AffiliateTrackingCode { get; set; }
    public string ShopBaseUrl { get; set; } = "https://help.example/upgradelanding";
    public List<TrustedDesktopPublicKey> TrustedPublicKeys { get; set; } = [];
    public int OfflineGraceDays { get; set; } = 30;

    /// <summary>
    /// Only an absolute URI counts, so an empty or relative ApiBaseUrl leaves licensing in local
    /// mode.
    /// </summary>
    public bool IsApiConfigured => Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out _);
}

internal sealed class TrustedDesktopPublicKey
{
    public string KeyId { get; set; } = string.Empty;
    public string Algorithm { get; set; } = "RS256";
    public string PublicKeyPem { get; set; } = string.Empty;
    public DateTime PublishedAtUtc { get; set; } = DateTime.UtcNow;
}
