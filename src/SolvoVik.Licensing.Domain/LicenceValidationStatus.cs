/*
 * Twelve outcomes; Valid is 0, the default, so an unassigned status reads as Valid.
 */
namespace SolvoVik.Licensing.Domain;

/// <summary>Validation outcomes returned to DailyForecast.</summary>
public enum LicenceValidationStatus
{
    Valid,
    TrialValid,
    TrialExpired,
    Expired,
    Revoked,
    Suspended,
    MachineLimitExceeded,
    MachineRevoked,
    VersionNotAllowed,
    ProductInactive,
    LicenceNotFound,
    Invalid
}
