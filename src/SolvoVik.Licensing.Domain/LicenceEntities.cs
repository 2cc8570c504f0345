/*
 * Defines the persisted licensing entities, each inheriting Id, audit and soft-delete fields from
 * Document. They link to each other only through Guid fields, with no object references. A Licence
 * ties a customer, product and plan together, and activations, affiliate events and payments point
 * back to a licence by LicenceId. Defaults such as IsActive = true, Status = Active and empty
 * dictionaries are set at construction and are replaced by any stored value.
 */
namespace SolvoVik.Licensing.Domain;

/// <summary>Represents a licensed product, matched by its code.</summary>
public sealed class Product : Document
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Versions are held as free text, and nothing here checks their format or their ordering
    /// against each other.
    /// </summary>
    public string? CurrentVersion { get; set; }
    public string? MinimumSupportedVersion { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Represents the customer a licence is issued to.</summary>
public sealed class Customer : Document
{
}

/// <summary>Defines a feature key and its value type for a product.</summary>
public sealed class FeatureDefinition : Document
{
    public Guid ProductId { get; set; }
    public string? Key { get; set; }
    public string? Name { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// ValueType names the expected kind of value for Key, and nothing in this class enforces it.
    /// </summary>
    public FeatureValueType ValueType { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Represents a saleable subscription or perpetual licencing plan.</summary>
public sealed class LicencePlan : Document
{
    public Guid ProductId { get; set; }
    public string? Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public LicenceModel LicenceModel { get; set; }
    /// <summary>
    /// This default is uppercase "GBP", while PaymentTransaction defaults to lowercase "gbp", so
    /// comparisons between the two must ignore case.
    /// </summary>
    public string Currency { get; set; } = "GBP";
    public decimal Price { get; set; }
    public BillingPeriod BillingPeriod { get; set; }
    /// <summary>
    /// Defaults to one activation, and Licence carries a nullable MachineActivationLimitOverride
    /// alongside it.
    /// </summary>
    public int MachineActivationLimit { get; set; } = 1;
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Values are typed object?, so their real type is only known at runtime; the seed plans store
    /// int, decimal and bool.
    /// </summary>
    public Dictionary<string, object?> Features { get; set; } = [];
}

/// <summary>Represents an issued licence key.</summary>
public sealed class Licence : Document
{
    public Guid CustomerId { get; set; }
    public Guid ProductId { get; set; }
    public Guid LicencePlanId { get; set; }
    public string? LicenceKey { get; set; }
    public LicenceModel LicenceModel { get; set; }
    /// <summary>
    /// Status starts as Active as soon as the object is created. IssuedAtUtc is not nullable and
    /// stays DateTime.MinValue until it is assigned, unlike CreatedAt.
    /// </summary>
    public LicenceStatus Status { get; set; } = LicenceStatus.Active;
    public DateTime IssuedAtUtc { get; set; }
    /// <summary>
    /// Nullable, so a licence can carry no expiry date.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }
    public string? PurchasedVersion { get; set; }
    public string? UpgradeAllowedUntilVersion { get; set; }
    public int? MachineActivationLimitOverride { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevokedReason { get; set; }
    public DateTime? SuspendedAtUtc { get; set; }
    public string? SuspendedReason { get; set; }
    /// <summary>
    /// Has the same key/value shape as LicencePlan.Features.
    /// </summary>
    public Dictionary<string, object?> FeatureOverrides { get; set; } = [];
}

/// <summary>Records a DailyForecast installation that has activated a licence.</summary>
public sealed class MachineActivation : Document
{
    public Guid LicenceId { get; set; }
    public Guid ProductId { get; set; }
    public string? MachineSignature { get; set; }
    public string? MachineName { get; set; }
    public string? IpAddress { get; set; }
    public string? Country { get; set; }
    public string? AppVersion { get; set; }
    public DateTime ActivatedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    /// <summary>
    /// Stored as a flag next to RevokedAtUtc, unlike Document.IsDeleted, which is derived. The flag
    /// and the timestamp therefore have to be set together to agree.
    /// </summary>
    public bool IsRevoked { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevokedReason { get; set; }
}

/// <summary>Records the first trial check-in for a given installation.</summary>
public sealed class TrialCheckIn : Document
{
    public Guid ProductId { get; set; }
    public string? MachineSignature { get; set; }
    public string? MachineName { get; set; }
    public string? IpAddress { get; set; }
    public string? Country { get; set; }
    public string? AppVersion { get; set; }
    public DateTime FirstSeenAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    /// <summary>
    /// Stored rather than computed, so a later change to a trial length leaves existing check-ins
    /// unchanged.
    /// </summary>
    public DateTime TrialExpiresAtUtc { get; set; }
    public Guid? AffiliateId { get; set; }
}

/// <summary>Optional affiliate profile used for tracking the acquisition source.</summary>
public sealed class Affiliate : Document
{
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? TrackingCode { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Optional affiliate tracking event.</summary>
public sealed class AffiliateEvent : Document
{
    public Guid AffiliateId { get; set; }
    public Guid ProductId { get; set; }
    public AffiliateEventType EventType { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? LicenceId { get; set; }
    public Guid? TrialCheckInId { get; set; }
    public string? IpAddress { get; set; }
    public string? MachineSignature { get; set; }
    public DateTime EventAtUtc { get; set; }
}


/// <summary>Creative and routing configuration for a promotional placement.</summary>
public sealed class Promotion : Document
{
    public Guid ProductId { get; set; }
    public string? Name { get; set; }
    public string? ImageUrl { get; set; }
    public string? DestinationUrl { get; set; }
    public string? AltText { get; set; }
    public PromotionAudience Audience { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Either bound can be null, leaving that side of the display window open.
    /// </summary>
    public DateTime? StartsAtUtc { get; set; }
    public DateTime? EndsAtUtc { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Anonymous promotional impression or click event.</summary>
public sealed class PromotionInteraction : Document
{
    public Guid ProductId { get; set; }
    public Guid PromotionId { get; set; }
    public PromotionInteractionType InteractionType { get; set; }
    public string? PlanName { get; set; }
    public string? ProfileType { get; set; }
    public string? MachineSignature { get; set; }
    public string? IpAddress { get; set; }
    /// <summary>
    /// Set to UtcNow when the object is constructed, whereas AffiliateEvent.EventAtUtc stays
    /// DateTime.MinValue until assigned.
    /// </summary>
    public DateTime EventAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Stripe payment transaction recorded for the DailyForecast licensing API.</summary>
public sealed class PaymentTransaction : Document
{
    public Guid ProductId { get; set; }
    public Guid? LicencePlanId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? LicenceId { get; set; }
    public string Provider { get; set; } = "Stripe";
    public string StripeSessionId { get; set; } = string.Empty;
    // Stripe's subscription id is alphanumeric,
    // so this must be a string rather than a Guid.
    public string? StripeSubscriptionId { get; set; }
    public string? StripePaymentIntentId { get; set; }
    public string? StripeChargeId { get; set; }
    public string? StripeRefundId { get; set; }
    public string? StripeEventId { get; set; }
    public string MachineSignature { get; set; } = string.Empty;
    public string Currency { get; set; } = "gbp";
    /// <summary>
    /// Stripe amounts are in minor units held as a long, for example 29.00 GBP is 2900, while
    /// LicencePlan.Price is a decimal in major units.
    /// </summary>
    public long AmountTotalMinor { get; set; }
    public int MachineActivationLimit { get; set; } = 1;
    public string? LicenceKey { get; set; }
    /// <summary>
    /// Starts at Pending, the enum's zero value.
    /// </summary>
    public PaymentTransactionStatus Status { get; set; } = PaymentTransactionStatus.Pending;
    public DateTime? PaidAtUtc { get; set; }
    public DateTime? RefundedAtUtc { get; set; }
    public DateTime? ReversedAtUtc { get; set; }
    public string? Notes { get; set; }
}
