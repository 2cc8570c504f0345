/*
 * Describes read-only licence facts for the desktop app and typed lookups of per-feature values
 * from the entitlement.
 */
namespace DailyForecast.App.Licensing;

public interface ILicenceFeatureService
{
    bool HasEntitlement { get; }
    bool IsRestricted { get; }
    bool IsTrial { get; }
    string PlanName { get; }
    string Message { get; }
    string LicenceKey { get; }
    string ProductCode { get; }
    string MachineSignature { get; }
    int ActiveMachineActivations { get; }
    int MachineActivationLimit { get; }
    string UpgradeUrl { get; }

    /// <summary>
    /// Each getter returns its fallback when the key is absent or its value cannot be read as that
    /// type.
    /// </summary>
    int GetInt(string key, int fallback);
    decimal GetDecimal(string key, decimal fallback);
    bool GetBool(string key, bool fallback);
}
