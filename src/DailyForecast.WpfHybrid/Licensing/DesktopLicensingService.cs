/*
 * Decides which licence the desktop app runs under and keeps the protected cache in step with it.
 * Startup loads the cache and re-verifies its signed entitlement, validates a cached key online,
 * then falls back to a trial check-in, and only then to the cached entitlement while its offline
 * grace lasts. Every online call first makes sure the verifier holds public keys, and every
 * entitlement the API returns must pass signature verification before it is saved and returned.
 * Without a configured API it returns an unverified local state and makes no calls.
 */
using System.Reflection;
using SolvoVik.Licensing.Application;
using SolvoVik.Licensing.Domain;

namespace DailyForecast.WpfHybrid.Licensing;

internal sealed class DesktopLicensingService
{
    private readonly DesktopLicensingOptions options;
    private readonly ProtectedLicenceCache cache;
    private readonly MachineSignatureService machineSignature;
    private readonly SignedEntitlementVerifier verifier;
    private readonly LicensingApiClient apiClient;

    public DesktopLicensingService(
        DesktopLicensingOptions options,
        ProtectedLicenceCache cache,
        MachineSignatureService machineSignature,
        SignedEntitlementVerifier verifier,
        LicensingApiClient apiClient)
    {
        this.options = options;
        this.cache = cache;
        this.machineSignature = machineSignature;
        this.verifier = verifier;
        this.apiClient = apiClient;
    }

    public string MachineSignature => machineSignature.GetMachineSignature();

    public async Task<DesktopLicenceState> ResolveStartupLicenceAsync(CancellationToken cancellationToken = default)
    {
        // With no usable API URL nothing is loaded or saved; the local state is returned straight
        // away.
        if (!options.IsApiConfigured)
        {
            return CreateLocalState("Licensing API is not configured. DailyForecast is running with local development features.");
        }

        // Null when nothing is cached, loading throws, or the signed entitlement fails
        // verification; in each null case the key branch is skipped and startup goes to trial
        // check-in.
        var cached = await TryLoadVerifiedCacheAsync(cancellationToken);

        if (!string.IsNullOrWhiteSpace(cached?.LicenceKey))
        {
            try
            {
                // A returning user always validates their key, whether it's a trial key or a paid one.
                var validated = await ValidateLicenceAsync(cached.LicenceKey, cancellationToken);
                await cache.SaveAsync(validated, cancellationToken);
                return validated;
            }
            catch
            {
                // Offline fallback: keep the user going for up to the grace period.
                if (cached.Entitlement.OfflineGraceExpiresAtUtc >= DateTime.UtcNow)
                {
                    // The cached state is returned as loaded with only its source and message
                    // changed; once the grace date has passed the catch ends and control falls
                    // through to trial check-in instead of rethrowing.
                    cached.Source = "Offline cache";
                    cached.Message = $"Using cached licence. Offline grace expires {cached.Entitlement.OfflineGraceExpiresAtUtc:g}.";
                    return cached;
                }
            }
        }

        // No usable key - fall back to trial check-in.
        try
        {
            // Also reached when a cached key failed validation after its grace ran out; a
            // successful check-in overwrites the cache, replacing any earlier key with the one the
            // check-in returns.
            var trial = await TrialCheckInAsync(cancellationToken);
            await cache.SaveAsync(trial, cancellationToken);
            return trial;
        }
        catch
        {
            // If check-in fails, use the cached entitlement while its offline grace lasts.
            if (cached is not null && cached.Entitlement.OfflineGraceExpiresAtUtc >= DateTime.UtcNow)
            {
                cached.Source = "Offline cache";
                cached.Message = $"Using cached entitlement. Offline grace expires {cached.Entitlement.OfflineGraceExpiresAtUtc:g}.";
                return cached;
            }

            // Rethrows the check-in failure when there is no cached state or its grace has
            // expired, so the caller sees why no licence could be resolved.
            throw;
        }
    }

    public async Task<DesktopLicenceState> ActivateLicenceAsync(string licenceKey, CancellationToken cancellationToken = default)
    {
        // Keys must be present before the response arrives, because StateFromActivationResponse
        // verifies the signed entitlement with them.
        await EnsureTrustedKeysAsync(cancellationToken);
        var response = await apiClient.ActivateAsync(new ActivateLicenceRequest
        {
            ProductCode = options.ProductCode,
            LicenceKey = licenceKey.Trim(),
            MachineSignature = MachineSignature,
            MachineName = Environment.MachineName,
            AppVersion = AppVersion(),
            AffiliateTrackingCode = options.AffiliateTrackingCode
        }, cancellationToken);

        // Throws without saving when the key is rejected or verification fails, so a failed
        // activation leaves the previous cache untouched.
        var state = StateFromActivationResponse(response, licenceKey.Trim(), "Activated licence");
        await cache.SaveAsync(state, cancellationToken);
        return state;
    }

    private async Task<DesktopLicenceState> TrialCheckInAsync(CancellationToken cancellationToken)
    {
        await EnsureTrustedKeysAsync(cancellationToken);
        var response = await apiClient.TrialCheckInAsync(new TrialCheckInRequest
        {
            ProductCode = options.ProductCode,
            MachineSignature = MachineSignature,
            MachineName = Environment.MachineName,
            AppVersion = AppVersion(),
            AffiliateTrackingCode = options.AffiliateTrackingCode
        }, cancellationToken);

        // An unapproved trial is thrown rather than returned, which sends
        // ResolveStartupLicenceAsync to its cached fallback.
        if (!response.IsTrialValid)
        {
            throw new InvalidOperationException("The licensing API did not approve this trial.");
        }

        // The entitlement comes only from the verified signed token; a failed check or a null
        // result is thrown instead of returned.
        if (!verifier.TryReadVerified(response.SignedEntitlement, out var entitlement) || entitlement is null)
        {
            throw new InvalidOperationException("The trial entitlement could not be verified against the licensing API public keys.");
        }

        // The current keys are stored with the state so a later offline start can verify this
        // entitlement; the message uses the trial wording when, for example, the model is
        // FreeTrial or the plan is free in any casing.
        return new DesktopLicenceState
        {
            LicenceKey = response.LicenceKey,
            SignedEntitlement = response.SignedEntitlement,
            TrustedPublicKeys = verifier.CurrentKeys.ToList(),
            Entitlement = entitlement,
            IsVerified = true,
            IsOnline = true,
            Source = "Trial check-in",
            Message = IsTrialEntitlement(entitlement) ? "Trial entitlement verified." : "Licence entitlement verified."
        };
    }

    private async Task<DesktopLicenceState> ValidateLicenceAsync(string licenceKey, CancellationToken cancellationToken)
    {
        await EnsureTrustedKeysAsync(cancellationToken);
        var response = await apiClient.ValidateAsync(new ValidateLicenceRequest
        {
            ProductCode = options.ProductCode,
            LicenceKey = licenceKey.Trim(),
            MachineSignature = MachineSignature,
            AppVersion = AppVersion()
        }, cancellationToken);

        // Validation returns the same response type as activation, so it becomes a state the same
        // way, labelled Validated licence.
        return StateFromActivationResponse(response, licenceKey.Trim(), "Validated licence");
    }

    private DesktopLicenceState StateFromActivationResponse(ActivateLicenceResponse response, string licenceKey, string source)
    {
        // A valid flag alone is not enough: an empty signed entitlement is also rejected, using
        // the server's message when one was sent.
        if (!response.IsValid || string.IsNullOrWhiteSpace(response.SignedEntitlement))
        {
            throw new InvalidOperationException(response.Message ?? $"Licence validation failed: {response.Status}.");
        }

        if (!verifier.TryReadVerified(response.SignedEntitlement, out var entitlement) || entitlement is null)
        {
            throw new InvalidOperationException("The licence entitlement could not be verified against the licensing API public keys.");
        }

        // The trimmed key passed in is stored, so the cache keeps the key the user or the cache
        // supplied.
        return new DesktopLicenceState
        {
            LicenceKey = licenceKey,
            SignedEntitlement = response.SignedEntitlement,
            TrustedPublicKeys = verifier.CurrentKeys.ToList(),
            Entitlement = entitlement,
            IsVerified = true,
            IsOnline = true,
            Source = source,
            Message = "Licence entitlement verified."
        };
    }

    // A trial is either the trial licence model or the Free plan.
    private static bool IsTrialEntitlement(LicenceEntitlementDto entitlement) =>
        entitlement.LicenceModel.Equals(nameof(LicenceModel.FreeTrial), StringComparison.OrdinalIgnoreCase) ||
        (entitlement.PlanName?.Equals("Free", StringComparison.OrdinalIgnoreCase) ?? false);

    private async Task<DesktopLicenceState?> TryLoadVerifiedCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            var cached = await cache.LoadAsync(cancellationToken);
            // A state with no signed entitlement is returned as loaded, without any signature
            // check.
            if (cached?.SignedEntitlement is null || string.IsNullOrWhiteSpace(cached.SignedEntitlement))
            {
                return cached;
            }

            if (cached.TrustedPublicKeys.Count > 0)
            {
                // Keys saved with the entitlement are loaded into the verifier before checking it,
                // so an offline start can verify without the API; with none saved, the verifier
                // keeps whatever keys it already holds.
                verifier.SetTrustedKeys(cached.TrustedPublicKeys);
            }

            if (!verifier.TryReadVerified(cached.SignedEntitlement, out var entitlement))
            {
                // A signature that no longer verifies discards the whole cache, key included, for
                // this startup.
                return null;
            }

            // The verified payload replaces whatever entitlement was deserialized with the cache.
            cached.Entitlement = entitlement!;
            cached.IsVerified = true;
            return cached;
        }
        catch
        {
            // Any load or verification exception is treated like an empty cache.
            return null;
        }
    }

    /// <summary>
    /// Features are copied into a new case-insensitive dictionary, so lookups ignore key casing and
    /// the seed plan's dictionary is not shared.
    /// </summary>
    private DesktopLicenceState CreateLocalState(string message)
    {
        // Local development state used when no licensing API is configured: unverified,
        // offline, with the Unlimited plan's features and no activation limit.
        return new DesktopLicenceState
        {
            Entitlement = new LicenceEntitlementDto
            {
                ProductCode = options.ProductCode,
                LicenceModel = nameof(LicenceModel.FreeTrial),
                PlanName = "Local development",
                Status = LicenceValidationStatus.Valid,
                IssuedAtUtc = DateTime.UtcNow,
                ValidatedAtUtc = DateTime.UtcNow,
                OfflineGraceExpiresAtUtc = DateTime.UtcNow.AddDays(options.OfflineGraceDays),
                MachineSignature = MachineSignature,
                AppVersion = AppVersion(),
                ActiveMachineActivations = 0,
                MachineActivationLimit = int.MaxValue,
                Features = new Dictionary<string, object?>(
                    DailyForecastSeedPlans.Plans.First(plan => plan.Name == "Unlimited").Features,
                    StringComparer.OrdinalIgnoreCase)
            },
            Source = "Local",
            Message = message,
            IsVerified = false,
            IsOnline = false
        };
    }

    /// <summary>
    /// Null when the assembly has no version, in which case requests carry no app version.
    /// </summary>
    private static string? AppVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString();

    private async Task EnsureTrustedKeysAsync(CancellationToken cancellationToken)
    {
        // Keys are fetched only when the verifier has none; any already set, from the cache or an
        // earlier call, stop the fetch.
        if (verifier.CurrentKeys.Count > 0)
        {
            return;
        }

        var keys = await apiClient.GetTrustedPublicKeysAsync(cancellationToken);
        // The API's key records are mapped field by field into the desktop key type the verifier
        // and the cache use.
        verifier.SetTrustedKeys(keys.Keys.Select(key => new TrustedDesktopPublicKey
        {
            KeyId = key.KeyId,
            Algorithm = key.Algorithm,
            PublicKeyPem = key.PublicKeyPem,
            PublishedAtUtc = key.PublishedAtUtc
        }));
    }
}
