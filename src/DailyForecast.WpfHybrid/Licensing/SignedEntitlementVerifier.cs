/*
 * Accepts a base64-encoded envelope only when its RSA SHA-256 PKCS#1 signature checks out against
 * a trusted key, and only then returns the entitlement. Trusted keys start from the options and
 * can be replaced wholesale. Verification re-serializes the entitlement as compact web JSON, so
 * the signer must have signed exactly that serialization.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoVik.Licensing.Application;

namespace DailyForecast.WpfHybrid.Licensing;

internal sealed class SignedEntitlementVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly List<TrustedDesktopPublicKey> trustedKeys;

    public SignedEntitlementVerifier(DesktopLicensingOptions options)
    {
        // The keys are copied, so SetTrustedKeys changes this list and leaves the options
        // untouched.
        trustedKeys = options.TrustedPublicKeys.ToList();
    }

    /// <summary>
    /// This is the live list rather than a snapshot, so later SetTrustedKeys calls show through it.
    /// </summary>
    public IReadOnlyList<TrustedDesktopPublicKey> CurrentKeys => trustedKeys;

    public void SetTrustedKeys(IEnumerable<TrustedDesktopPublicKey> keys)
    {
        // Clearing first means an empty or fully filtered input leaves no keys, and every later
        // TryReadVerified then returns false.
        trustedKeys.Clear();
        trustedKeys.AddRange(keys.Where(key => !string.IsNullOrWhiteSpace(key.KeyId) && !string.IsNullOrWhiteSpace(key.PublicKeyPem)));
    }

    public bool TryReadVerified(string? signedEntitlement, out LicenceEntitlementDto? entitlement)
    {
        entitlement = null;
        if (string.IsNullOrWhiteSpace(signedEntitlement) || trustedKeys.Count == 0)
        {
            return false;
        }

        try
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(signedEntitlement));
            var envelope = JsonSerializer.Deserialize<SignedEntitlementEnvelope>(json, JsonOptions);
            if (envelope?.Entitlement == null || string.IsNullOrWhiteSpace(envelope.Signature) || string.IsNullOrWhiteSpace(envelope.KeyId))
            {
                return false;
            }

            // Key IDs match ignoring case, and the first matching entry wins when IDs repeat.
            var trusted = trustedKeys.FirstOrDefault(item => string.Equals(item.KeyId, envelope.KeyId, StringComparison.OrdinalIgnoreCase));
            if (trusted == null)
            {
                return false;
            }

            using var rsa = RSA.Create();
            rsa.ImportFromPem(trusted.PublicKeyPem.AsSpan());
            // The signed bytes come from this fresh serialization, not from the received text. Any
            // field the DTO drops or reorders changes the bytes and fails verification.
            var payloadBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(envelope.Entitlement, JsonOptions));
            var signature = Convert.FromBase64String(envelope.Signature);
            var verified = rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!verified)
            {
                return false;
            }

            entitlement = envelope.Entitlement;
            return true;
        }
        catch
        {
            // Bad base64, malformed JSON or an invalid PEM all report as unverified, with the
            // entitlement left null.
            return false;
        }
    }
}
