/*
 * Checks trials and licences for client machines, keeps one activation row per product, licence
 * and machine signature, and returns entitlements signed by the injected signer. A trial check-in
 * saves or refreshes the trial row for the machine. If that machine already holds a live
 * activation of a valid licence, the check-in returns the licence entitlement instead of the trial
 * one. Activation and validation share one path: active product, licence by key, licence status,
 * activation row, seat limit, activation upsert, seat recount, then build and sign the
 * entitlement. Affiliate events are written only when a tracking code matches an active affiliate.
 * Deactivation flags an activation as revoked instead of removing it.
 */
using SolvoVik.Licensing.Domain;

namespace SolvoVik.Licensing.Application;

public sealed class LicensingService
{
    /// <summary>
    /// The filter lambdas on these repositories test DeletedAt == null themselves, while the
    /// GetByIdAsync lookups used here add no such check.
    /// </summary>
    private readonly ILicensingRepository<Product> _products;
    private readonly ILicensingRepository<LicencePlan> _plans;
    private readonly ILicensingRepository<Customer> _customers;
    private readonly ILicensingRepository<Licence> _licences;
    private readonly ILicensingRepository<MachineActivation> _activations;
    private readonly ILicensingRepository<TrialCheckIn> _trials;
    private readonly ILicensingRepository<Affiliate> _affiliates;
    private readonly ILicensingRepository<AffiliateEvent> _affiliateEvents;
    private readonly IEntitlementSigner _signer;
    /// <summary>
    /// Supplies TrialYears, DefaultTrialPlanName and OfflineGraceDays; the numeric values are each
    /// raised to at least 1 where they are used.
    /// </summary>
    private readonly LicensingOptions _options;

    public LicensingService(
        ILicensingRepository<Product> products,
        ILicensingRepository<LicencePlan> plans,
        ILicensingRepository<Customer> customers,
        ILicensingRepository<Licence> licences,
        ILicensingRepository<MachineActivation> activations,
        ILicensingRepository<TrialCheckIn> trials,
        ILicensingRepository<Affiliate> affiliates,
        ILicensingRepository<AffiliateEvent> affiliateEvents,
        IEntitlementSigner signer,
        LicensingOptions options)
    {
        _products = products;
        _plans = plans;
        _customers = customers;
        _licences = licences;
        _activations = activations;
        _trials = trials;
        _affiliates = affiliates;
        _affiliateEvents = affiliateEvents;
        _signer = signer;
        _options = options;
    }

    /// <summary>
    /// The trial is keyed by product and machine signature, so a repeat check-in from the same
    /// machine keeps the first expiry date instead of starting a new trial.
    /// </summary>
    public async Task<TrialCheckInResponse> TrialCheckInAsync(TrialCheckInRequest request, string? ipAddress, CancellationToken cancellationToken = default)
    {
        var product = await GetActiveProductAsync(request.ProductCode, cancellationToken);
        // An unknown or inactive product writes nothing and reports an invalid trial whose expiry
        // is the current time.
        if (product is null)
            return new TrialCheckInResponse { IsTrialValid = false, TrialExpiresAtUtc = DateTime.UtcNow };

        var nowUtc = DateTime.UtcNow;
        var trial = await _trials.FirstOrDefaultAsync(
            item => item.ProductId == product.Id && item.MachineSignature == request.MachineSignature && item.DeletedAt == null,
            cancellationToken);

        // The affiliate is resolved before branching so that both a new trial and an unattributed
        // existing trial can take its id.
        var affiliate = await FindAffiliateAsync(request.AffiliateTrackingCode, cancellationToken);

        if (trial is null)
        {
            // Expiry is the first-seen time plus Math.Max(1, TrialYears) years; for example,
            // TrialYears 0 or -2 still gives one year.
            trial = new TrialCheckIn
            {
                ProductId = product.Id,
                MachineSignature = request.MachineSignature,
                MachineName = request.MachineName,
                IpAddress = ipAddress,
                AppVersion = request.AppVersion,
                FirstSeenAtUtc = nowUtc,
                LastSeenAtUtc = nowUtc,
                TrialExpiresAtUtc = nowUtc.AddYears(Math.Max(1, _options.TrialYears)),
                AffiliateId = affiliate?.Id
            };
        }
        else
        {
            trial.LastSeenAtUtc = nowUtc;
            // A null field in the request keeps the stored value, so a client that omits its
            // machine name does not erase it.
            trial.MachineName = request.MachineName ?? trial.MachineName;
            trial.IpAddress = ipAddress ?? trial.IpAddress;
            trial.AppVersion = request.AppVersion ?? trial.AppVersion;
            // The first attribution sticks; a later check-in with a different tracking code does
            // not replace an affiliate already set.
            if (trial.AffiliateId is null)
                trial.AffiliateId = affiliate?.Id;
        }

        // The trial row is saved on every check-in, new or existing, so LastSeenAtUtc advances
        // each call.
        await _trials.UpsertAsync(trial, cancellationToken);
        // A TrialStarted event is written on every check-in that carries a matching tracking code,
        // repeat check-ins included.
        if (affiliate is not null)
            await RecordAffiliateEventAsync(affiliate, product, AffiliateEventType.TrialStarted, trialCheckInId: trial.Id, machineSignature: request.MachineSignature, ipAddress: ipAddress, cancellationToken: cancellationToken);

        // Revoked activations are skipped here, so a revoked machine falls through to the trial
        // response.
        var existingActivation = await _activations.FirstOrDefaultAsync(
            item => item.ProductId == product.Id && item.MachineSignature == request.MachineSignature && !item.IsRevoked && item.DeletedAt == null,
            cancellationToken);

        if (existingActivation is not null)
        {
            var existingLicence = await _licences.GetByIdAsync(existingActivation.LicenceId, cancellationToken);
            // A missing licence or any status other than Valid also falls through to the trial
            // response below.
            if (existingLicence is not null && GetLicenceStatus(product, existingLicence, request.AppVersion) == LicenceValidationStatus.Valid)
            {
                existingActivation.LastSeenAtUtc = nowUtc;
                existingActivation.MachineName = request.MachineName ?? existingActivation.MachineName;
                existingActivation.IpAddress = ipAddress ?? existingActivation.IpAddress;
                existingActivation.AppVersion = request.AppVersion ?? existingActivation.AppVersion;
                await _activations.UpsertAsync(existingActivation, cancellationToken);

                var plan = await _plans.GetByIdAsync(existingLicence.LicencePlanId, cancellationToken);
                var customer = await _customers.GetByIdAsync(existingLicence.CustomerId, cancellationToken);
                var features = MergeFeatures(plan?.Features ?? new(), existingLicence.FeatureOverrides);
                // The licence override wins over the plan limit, and the result is at least 1;
                // override null with plan 5 gives 5, and override 0 gives 1.
                var machineActivationLimit = Math.Max(1, existingLicence.MachineActivationLimitOverride ?? plan?.MachineActivationLimit ?? 1);
                // The count includes this machine's own activation, because it was matched as not
                // revoked above.
                var activeMachineActivations = ToIntCount(await _activations.CountAsync(
                    item => item.ProductId == product.Id && item.LicenceId == existingLicence.Id && !item.IsRevoked && item.DeletedAt == null,
                    cancellationToken));
                var entitlement = CreateEntitlement(product, existingLicence, plan, LicenceValidationStatus.Valid, request.MachineSignature, request.AppVersion, features, customer?.Id, activeMachineActivations, machineActivationLimit);
                // IsTrialValid stays true and the trial expiry is still reported, but the features
                // and signature come from the licence.
                return new TrialCheckInResponse
                {
                    IsTrialValid = true,
                    TrialExpiresAtUtc = trial.TrialExpiresAtUtc,
                    LicenceKey = existingLicence.LicenceKey,
                    Features = entitlement.Features,
                    SignedEntitlement = await _signer.SignAsync(entitlement, cancellationToken)
                };
            }
        }

        // Looked up by the configured plan name; if no active plan matches, features are empty and
        // the seat limit is 1.
        var defaultPlan = await _plans.FirstOrDefaultAsync(
            plan => plan.ProductId == product.Id && plan.Name == _options.DefaultTrialPlanName && plan.IsActive && plan.DeletedAt == null,
            cancellationToken);

        var defaultFeatures = defaultPlan?.Features ?? new();
        var defaultMachineActivationLimit = Math.Max(1, defaultPlan?.MachineActivationLimit ?? 1);
        // With no licence, the entitlement carries no licence id or expiry, uses the current time
        // as its issue time, and takes its model from the plan or falls back to Perpetual.
        var defaultEntitlement = CreateEntitlement(product, null, defaultPlan, LicenceValidationStatus.TrialValid, request.MachineSignature, request.AppVersion, defaultFeatures, machineActivationLimit: defaultMachineActivationLimit);

        return new TrialCheckInResponse
        {
            IsTrialValid = true,
            TrialExpiresAtUtc = trial.TrialExpiresAtUtc,
            Features = defaultEntitlement.Features,
            SignedEntitlement = await _signer.SignAsync(defaultEntitlement, cancellationToken)
        };
    }

    /// <summary>
    /// The only entry that may create a new activation, and the only one that can record a
    /// LicenceActivated affiliate event.
    /// </summary>
    public async Task<ActivateLicenceResponse> ActivateAsync(ActivateLicenceRequest request, string? ipAddress, CancellationToken cancellationToken = default)
        => await ValidateCoreAsync(request.ProductCode, request.LicenceKey, request.MachineSignature, request.AppVersion, activate: true, request.MachineName, ipAddress, request.AffiliateTrackingCode, cancellationToken);

    /// <summary>
    /// Passes null machine name and IP address, so the stored values on an existing activation are
    /// kept.
    /// </summary>
    public async Task<ActivateLicenceResponse> ValidateAsync(ValidateLicenceRequest request, CancellationToken cancellationToken = default)
        => await ValidateCoreAsync(request.ProductCode, request.LicenceKey, request.MachineSignature, request.AppVersion, activate: false, machineName: null, ipAddress: null, affiliateTrackingCode: null, cancellationToken);

    /// <summary>
    /// Returns false when the product, the licence or the activation row is not found, and true
    /// once the row is flagged.
    /// </summary>
    public async Task<bool> DeactivateAsync(DeactivateMachineRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike the other entry points, this lookup does not require the product to be active,
        // and the licence key is not scoped to the product.
        var product = await _products.FirstOrDefaultAsync(item => item.Code == request.ProductCode && item.DeletedAt == null, cancellationToken);
        var licence = await _licences.FirstOrDefaultAsync(item => item.LicenceKey == request.LicenceKey && item.DeletedAt == null, cancellationToken);
        if (product is null || licence is null)
            return false;

        // Revoked rows are not excluded, so deactivating an already revoked machine succeeds again
        // and overwrites its revocation time.
        var activation = await _activations.FirstOrDefaultAsync(
            item => item.ProductId == product.Id && item.LicenceId == licence.Id && item.MachineSignature == request.MachineSignature && item.DeletedAt == null,
            cancellationToken);

        if (activation is null)
            return false;

        activation.IsRevoked = true;
        activation.RevokedAtUtc = DateTime.UtcNow;
        activation.RevokedReason = "Deactivated by client";
        await _activations.UpsertAsync(activation, cancellationToken);
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure returns an Invalid response before
    /// anything is written.
    /// </summary>
    private async Task<ActivateLicenceResponse> ValidateCoreAsync(string productCode, string licenceKey, string machineSignature, string appVersion, bool activate, string? machineName, string? ipAddress, string? affiliateTrackingCode, CancellationToken cancellationToken)
    {
        var product = await GetActiveProductAsync(productCode, cancellationToken);
        if (product is null)
            return Invalid(LicenceValidationStatus.ProductInactive, "The product is not active or was not found.");

        // The key must belong to this product; the same key under another product reports
        // LicenceNotFound.
        var licence = await _licences.FirstOrDefaultAsync(item => item.ProductId == product.Id && item.LicenceKey == licenceKey && item.DeletedAt == null, cancellationToken);
        if (licence is null)
            return Invalid(LicenceValidationStatus.LicenceNotFound, "The licence key was not found.");

        // An empty or whitespace appVersion skips the version check inside GetLicenceStatus.
        var status = GetLicenceStatus(product, licence, appVersion);
        if (status != LicenceValidationStatus.Valid)
            return Invalid(status, $"The licence is {status}.");

        // Revoked rows are included on purpose, so a revoked machine is refused below instead of
        // being treated as new and taking a fresh seat.
        var activation = await _activations.FirstOrDefaultAsync(
            item => item.ProductId == product.Id && item.LicenceId == licence.Id && item.MachineSignature == machineSignature && item.DeletedAt == null,
            cancellationToken);

        if (activation is not null && activation.IsRevoked)
            return Invalid(LicenceValidationStatus.MachineRevoked, "This machine activation has been revoked.");

        var plan = await _plans.GetByIdAsync(licence.LicencePlanId, cancellationToken);
        // Same limit rule as the trial path: override first, then plan, then 1, with a floor of 1.
        var machineActivationLimit = Math.Max(1, licence.MachineActivationLimitOverride ?? plan?.MachineActivationLimit ?? 1);

        if (activation is null)
        {
            var activeMachineActivations = await _activations.CountAsync(
                item => item.ProductId == product.Id && item.LicenceId == licence.Id && !item.IsRevoked && item.DeletedAt == null,
                cancellationToken);

            // Validation without activation never creates an activation, so a machine that has not
            // been activated gets MachineLimitExceeded even when seats are free. The count here
            // excludes revoked activations, so a revoked machine frees a seat. A revoked machine
            // is still caught earlier by its own row. Example: limit 3 with 3 active rows means a
            // fourth machine is refused.
            if (!activate || activeMachineActivations >= machineActivationLimit)
                return Invalid(LicenceValidationStatus.MachineLimitExceeded, "Machine activation limit exceeded.");

            activation = new MachineActivation
            {
                ProductId = product.Id,
                LicenceId = licence.Id,
                MachineSignature = machineSignature,
                MachineName = machineName,
                IpAddress = ipAddress,
                AppVersion = appVersion,
                ActivatedAtUtc = DateTime.UtcNow,
                LastSeenAtUtc = DateTime.UtcNow
            };
        }
        else
        {
            // An existing activation goes on without a seat check, so a known machine keeps
            // working even if the count is now above a lowered limit.
            activation.LastSeenAtUtc = DateTime.UtcNow;
            activation.MachineName = machineName ?? activation.MachineName;
            activation.IpAddress = ipAddress ?? activation.IpAddress;
            activation.AppVersion = appVersion ?? activation.AppVersion;
        }

        // Validation also saves here, refreshing LastSeenAtUtc on a machine that was already
        // activated.
        await _activations.UpsertAsync(activation, cancellationToken);
        // Counted after the upsert so a newly created activation is included; two active rows
        // before a new machine activates give a count of 3.
        var activeMachineActivationCount = await _activations.CountAsync(
            item => item.ProductId == product.Id && item.LicenceId == licence.Id && !item.IsRevoked && item.DeletedAt == null,
            cancellationToken);

        var customer = await _customers.GetByIdAsync(licence.CustomerId, cancellationToken);

        // Validation passes no tracking code, so only activation calls record this event, and a
        // repeat activation of a known machine records it again.
        var affiliate = await FindAffiliateAsync(affiliateTrackingCode, cancellationToken);
        if (affiliate is not null)
            await RecordAffiliateEventAsync(affiliate, product, AffiliateEventType.LicenceActivated, customer?.Id, licence.Id, machineSignature: machineSignature, ipAddress: ipAddress, cancellationToken: cancellationToken);

        // Overrides replace plan entries whose keys differ only in letter case, because the merged
        // dictionary compares keys ignoring case.
        var features = MergeFeatures(plan?.Features ?? new(), licence.FeatureOverrides);
        var entitlement = CreateEntitlement(product, licence, plan, LicenceValidationStatus.Valid, machineSignature, appVersion, features, customer?.Id, ToIntCount(activeMachineActivationCount), machineActivationLimit);
        var signed = await _signer.SignAsync(entitlement, cancellationToken);

        // No Message is set on success; only Invalid responses carry one.
        return new ActivateLicenceResponse
        {
            IsValid = true,
            Status = LicenceValidationStatus.Valid,
            Entitlement = entitlement,
            SignedEntitlement = signed
        };
    }

    private async Task<Product?> GetActiveProductAsync(string productCode, CancellationToken cancellationToken)
        => await _products.FirstOrDefaultAsync(product => product.Code == productCode && product.IsActive && product.DeletedAt == null, cancellationToken);

    /// <summary>
    /// A null, empty or whitespace code skips the query and yields no affiliate.
    /// </summary>
    private async Task<Affiliate?> FindAffiliateAsync(string? trackingCode, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(trackingCode))
            return null;

        return await _affiliates.FirstOrDefaultAsync(
            affiliate => affiliate.TrackingCode == trackingCode && affiliate.IsActive && affiliate.DeletedAt == null,
            cancellationToken);
    }

    /// <summary>
    /// Each call adds a new event row stamped with the current time; nothing here removes duplicate
    /// events.
    /// </summary>
    private async Task RecordAffiliateEventAsync(
        Affiliate affiliate,
        Product product,
        AffiliateEventType eventType,
        Guid? customerId = null,
        Guid? licenceId = null,
        Guid? trialCheckInId = null,
        string? machineSignature = null,
        string? ipAddress = null,
        CancellationToken cancellationToken = default)
        => await _affiliateEvents.UpsertAsync(new AffiliateEvent
        {
            AffiliateId = affiliate.Id,
            ProductId = product.Id,
            EventType = eventType,
            CustomerId = customerId,
            LicenceId = licenceId,
            TrialCheckInId = trialCheckInId,
            MachineSignature = machineSignature,
            IpAddress = ipAddress,
            EventAtUtc = DateTime.UtcNow
        }, cancellationToken);

    /// <summary>
    /// Customer id falls back to the licence's own id, and the licence model falls back from
    /// licence to plan to Perpetual.
    /// </summary>
    private LicenceEntitlementDto CreateEntitlement(
        Product product,
        Licence? licence,
        LicencePlan? plan,
        LicenceValidationStatus status,
        string machineSignature,
        string appVersion,
        Dictionary<string, object?> features,
        Guid? customerId = null,
        int activeMachineActivations = 0,
        int machineActivationLimit = 1)
    {
        // One timestamp feeds ValidatedAtUtc, the fallback issue time and the offline grace
        // expiry, so they agree exactly; with OfflineGraceDays 0 the grace still lasts one day.
        var now = DateTime.UtcNow;
        return new LicenceEntitlementDto
        {
            CustomerId = customerId ?? licence?.CustomerId,
            LicenceId = licence?.Id,
            ProductCode = product.Code,
            LicenceModel = (licence?.LicenceModel ?? plan?.LicenceModel ?? LicenceModel.Perpetual).ToString(),
            PlanName = plan?.Name,
            Status = status,
            IssuedAtUtc = licence?.IssuedAtUtc ?? now,
            ExpiresAtUtc = licence?.ExpiresAtUtc,
            ValidatedAtUtc = now,
            OfflineGraceExpiresAtUtc = now.AddDays(Math.Max(1, _options.OfflineGraceDays)),
            MachineSignature = machineSignature,
            AppVersion = appVersion,
            ActiveMachineActivations = activeMachineActivations,
            MachineActivationLimit = Math.Max(1, machineActivationLimit),
            Features = features
        };
    }

    /// <summary>
    /// Copies the plan features into a case-insensitive dictionary; if the plan holds keys that
    /// differ only in case, the copy constructor throws ArgumentException.
    /// </summary>
    private static Dictionary<string, object?> MergeFeatures(Dictionary<string, object?> planFeatures, Dictionary<string, object?> overrides)
    {
        var result = new Dictionary<string, object?>(planFeatures, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in overrides)
            result[pair.Key] = pair.Value;
        return result;
    }

    /// <summary>
    /// Clamps large counts to int.MaxValue; negative values are cast through unchanged.
    /// </summary>
    private static int ToIntCount(long value)
        => value >= int.MaxValue ? int.MaxValue : (int)value;

    /// <summary>
    /// Order decides the reported reason: a licence that is both revoked and expired reports
    /// Revoked, and one both suspended and expired reports Suspended.
    /// </summary>
    private static LicenceValidationStatus GetLicenceStatus(Product product, Licence licence, string appVersion)
    {
        if (!product.IsActive) return LicenceValidationStatus.ProductInactive;
        // Either the status value or a revocation timestamp alone is enough to mark the licence
        // revoked.
        if (licence.Status == LicenceStatus.Revoked || licence.RevokedAtUtc is not null) return LicenceValidationStatus.Revoked;
        if (licence.Status == LicenceStatus.Suspended || licence.SuspendedAtUtc is not null) return LicenceValidationStatus.Suspended;
        // Expiry is strict, so a licence expiring exactly now is still valid; a null expiry never
        // expires.
        if (licence.ExpiresAtUtc is not null && licence.ExpiresAtUtc < DateTime.UtcNow) return LicenceValidationStatus.Expired;
        if (!string.IsNullOrWhiteSpace(appVersion) && !IsVersionAllowed(licence, appVersion)) return LicenceValidationStatus.VersionNotAllowed;
        return LicenceValidationStatus.Valid;
    }

    /// <summary>
    /// Subscriptions, and licences with no version ceiling, accept any version; if either string
    /// fails Version.TryParse, the check fails and the licence reports VersionNotAllowed.
    /// </summary>
    private static bool IsVersionAllowed(Licence licence, string appVersion)
    {
        if (licence.LicenceModel == LicenceModel.Subscription) return true;
        if (string.IsNullOrWhiteSpace(licence.UpgradeAllowedUntilVersion)) return true;

        // Version comparison is component by component: 2.5 against a ceiling of 3.0 is allowed,
        // but 3.0.1 is above 3.0 because the missing build part counts as lower.
        return Version.TryParse(appVersion, out var installed)
            && Version.TryParse(licence.UpgradeAllowedUntilVersion, out var allowed)
            && installed <= allowed;
    }

    /// <summary>
    /// Builds a failure response with no entitlement or signature, so clients get only a status and
    /// a message.
    /// </summary>
    private static ActivateLicenceResponse Invalid(LicenceValidationStatus status, string message)
        => new() { IsValid = false, Status = status, Message = message };
}
