/*
 * Encrypts secrets with Windows DPAPI, scoped to the current user, and marks the result with a
 * dpapi: prefix so readers can tell protected text from plain text. Protect and UnprotectIfNeeded
 * form a round trip, while IsProtected only checks the prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace DailyForecast.Infrastructure;

public static class ConnectionStringProtector
{
    private const string Prefix = "dpapi:";

    public static string Protect(string connectionString)
    {
        // Blank input and text that already has the prefix, in any letter case, come back
        // unchanged, so protecting twice never wraps the value twice.
        if (string.IsNullOrWhiteSpace(connectionString) || connectionString.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return connectionString;
        }

        if (!OperatingSystem.IsWindows())
        {
            return connectionString;
        }

        var bytes = Encoding.UTF8.GetBytes(connectionString);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(protectedBytes);
    }

    public static string UnprotectIfNeeded(string connectionString)
    {
        if (!connectionString.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return connectionString;
        }

        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("DPAPI protected connection strings can only be read on Windows by the user account that saved them.");
        }

        // Strips the prefix and decodes the Base64 ciphertext. Only the same Windows user account
        // can decrypt it.
        var protectedBytes = Convert.FromBase64String(connectionString[Prefix.Length..]);
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    public static bool IsProtected(string connectionString) => connectionString.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
}
