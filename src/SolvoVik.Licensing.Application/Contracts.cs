/*
 * Data shapes exchanged by the licensing API: requests for trial check-in, licence activation,
 * validation and machine deactivation, plus the responses to them. Trial and activation responses
 * can carry an entitlement in both a plain and a signed string form. SignedEntitlementEnvelope
 * pairs a LicenceEntitlementDto with a signature, algorithm name and key id.
 * TrustedPublicKeysResponse lists public keys per product under that same kind of key id. Status
 * values come from the domain's LicenceValidationStatus.
 */
using SolvoVik.Licensing.Domain;

namespace SolvoVik.Licensing.Application;

public sealed class TrialCheckInRequest
{
    /// <summary>
    /// The null! initialiser leaves these required strings null until a caller or deserialiser sets
    /// them; nothing in these classes checks them.
    /// </summary>
    public string ProductCode { get; set; } = null!;
    public string MachineSignature { get; set; } = null!;
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }
    public string? AffiliateTrackingCode { get; set; }
}

public sealed class TrialCheckInResponse
{
    public bool IsTrialValid { get; set; }
    public DateTime TrialExpiresAtUtc { get; set; }
    public string? LicenceKey { get; set; }
    public string? SignedEntitlement { get; set; }
    /// <summary>
    /// Values are object? so one dictionary can hold flags, numbers, text or null per feature key;
    /// it starts empty rather than null.
    /// </summary>
    public Dictionary<string, object?> Features { get; set; } = new();
}

public sealed class ActivateLicenceRequest
{
    public string ProductCode { get; set; } = null!;
    public string LicenceKey { get; set; } = null!;
    public string MachineSignature { get; set; } = null!;
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }
    public string? AffiliateTrackingCode { get; set; }
}

public sealed class ActivateLicenceResponse
{
    public bool IsValid { get; set; }
    /// <summary>
    /// Status and IsValid are set independently; nothing in this class keeps them consistent.
    /// </summary>
    public LicenceValidationStatus Status { get; set; }
    public string? Message { get; set; }
    public LicenceEntitlementDto? Entitlement { get; set; }
    public string? SignedEntitlement { get; set; }
}

public sealed class ValidateLicenceRequest
{
    public string ProductCode { get; set; } = null!;
    public string LicenceKey { get; set; } = null!;
    public string MachineSignature { get; set; } = null!;
    public string? AppVersion { get; set; }
}

public sealed class DeactivateMachineRequest
{
    public string ProductCode { get; set; } = null!;
    public string LicenceKey { get; set; } = null!;
    public string MachineSignature { get; set; } = null!;
}

public sealed class LicenceEntitlementDto
{
    public Guid? CustomerId { get; set; }
    public Guid? LicenceId { get; set; }
    public string ProductCode { get; set; } = null!;
    public string LicenceModel { get; set; } = null!;
    public string PlanName { get; set; } = null!;
    public LicenceValidationStatus Status { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime ValidatedAtUtc { get; set; }
    public DateTime OfflineGraceExpiresAtUtc { get; set; }
    public string MachineSignature { get; set; } = null!;
    public string? AppVersion { get; set; }
    /// <summary>
    /// Defaults to 0 when unset, while the limit below defaults to 1, so a fresh DTO reads as zero
    /// of one machines in use.
    /// </summary>
    public int ActiveMachineActivations { get; set; }
    public int MachineActivationLimit { get; set; } = 1;
    public Dictionary<string, object?> Features { get; set; } = new();
}

public sealed class SignedEntitlementEnvelope
{
    public LicenceEntitlementDto Entitlement { get; set; } = null!;
    public string Signature { get; set; } = null!;
    /// <summary>
    /// RS256 is the JWS name for RSA with SHA-256; KeyId defaults to an empty string rather than
    /// null.
    /// </summary>
    public string Algorithm { get; set; } = "RS256";
    public string KeyId { get; set; } = string.Empty;
}

public sealed class TrustedPublicKeysResponse
{
    public string ProductCode { get; set; } = null!;
    public List<TrustedPublicKeyDto> Keys { get; set; } = new();
}

public sealed class TrustedPublicKeyDto
{
    public string KeyId { get; set; } = null!;
    public string PublicKeyPem { get; set; } = null!;
    public string Algorithm { get; set; } = "RS256";
    /// <summary>
    /// The initialiser runs at construction, so a deserialised key with no PublishedAtUtc gets the
    /// time it was built, not DateTime.MinValue.
    /// </summary>
    public DateTime PublishedAtUtc { get; set; } = DateTime.UtcNow;
}
