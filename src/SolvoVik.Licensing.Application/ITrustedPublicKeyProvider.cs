/*
 * Declares an asynchronous lookup of the trusted public keys for a given product code.
 */
using SolvoVik.Licensing.Application;

namespace SolvoVik.Licensing.Application;

public interface ITrustedPublicKeyProvider
{
    Task<TrustedPublicKeysResponse> GetTrustedPublicKeysAsync(
        string productCode,
        CancellationToken cancellationToken = default);
}
