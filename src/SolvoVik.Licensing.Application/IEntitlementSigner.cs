/*
 * Declares an asynchronous contract that turns a licence entitlement into a signed string.
 */
using SolvoVik.Licensing.Application;

namespace SolvoVik.Licensing.Application;

public interface IEntitlementSigner
{
    Task<string> SignAsync(LicenceEntitlementDto entitlement, CancellationToken cancellationToken = default);
}
