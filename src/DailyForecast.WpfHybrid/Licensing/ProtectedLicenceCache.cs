/*
 * Keeps licence state as indented web-style JSON in a fixed file under local application data,
 * encrypted with Windows DPAPI for the current user. Loading returns null when the file is absent,
 * and saving overwrites the whole file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DailyForecast.WpfHybrid.Licensing;

internal sealed class ProtectedLicenceCache
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string cachePath;

    public ProtectedLicenceCache()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DailyForecast", "Licensing");
        // The folder is created up front so that SaveAsync can write without checking for it.
        Directory.CreateDirectory(root);
        cachePath = Path.Combine(root, "licence-cache.dat");
    }

    public async Task<DesktopLicenceState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(cachePath))
        {
            return null;
        }

        var encrypted = await File.ReadAllBytesAsync(cachePath, cancellationToken);
        // Only the same Windows user can decrypt this. A file from another account, or a corrupted
        // one, throws here and the exception reaches the caller.
        var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        // This can also return null when the stored JSON is the literal null.
        return JsonSerializer.Deserialize<DesktopLicenceState>(Encoding.UTF8.GetString(bytes), JsonOptions);
    }

    public async Task SaveAsync(DesktopLicenceState state, CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(state, JsonOptions);
        var plain = Encoding.UTF8.GetBytes(payload);
        var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(cachePath, encrypted, cancellationToken);
    }
}
