/*
 * Derives a per-machine, per-user identifier by hashing several host facts together with the
 * product salt into a lowercase hex SHA-256 string. Blank facts are dropped before joining, so a
 * missing registry GUID or processor variable still gives a signature, though a different one.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DailyForecast.WpfHybrid.Licensing;

internal sealed class MachineSignatureService
{
    private readonly DesktopLicensingOptions options;

    public MachineSignatureService(DesktopLicensingOptions options)
    {
        this.options = options;
    }

    public string GetMachineSignature()
    {
        var machineGuid = ReadMachineGuid();
        var parts = new[]
        {
            machineGuid,
            System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName,
            Environment.MachineName,
            Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty,
            Environment.GetFolderPath(Environment.SpecialFolder.System)
        };

        // Skipping blanks shifts the joined text when a source is unavailable. For example, an
        // unreadable GUID yields four fields instead of five.
        var raw = string.Join("|", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(options.ProductSalt + "|" + raw));
        // The 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        try
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString() ?? string.Empty;
        }
        catch
        {
            // Any registry failure becomes an empty string, which the filter above then drops.
            return string.Empty;
        }
    }
}
