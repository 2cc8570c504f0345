/*
 * Runs the Blazor web app in-process on a loopback port so the desktop shell can display it, and
 * passes shell flags and licence state to it as configuration. Callers set ApiBaseUrl, ShopBaseUrl
 * and LicenceState before StartAsync, because their values are copied into configuration only when
 * the app is built. While the app exists, StartAsync returns an address for it instead of starting
 * another. DisposeAsync stops the app and clears both fields so a later StartAsync builds a new
 * one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DailyForecast.App;
using DailyForecast.WpfHybrid.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace DailyForecast.WpfHybrid;

internal sealed class HybridBlazorHost : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names when the entitlement is serialized into
    /// configuration.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly bool devMode;
    private WebApplication? app;
    private Uri? launchUri;

    public string ApiBaseUrl { get; set; } = string.Empty;
    public string ShopBaseUrl { get; set; } = "https://forecaster.example/upgradelanding";

    public HybridBlazorHost(bool devMode)
    {
        this.devMode = devMode;
    }

    public DesktopLicenceState? LicenceState { get; set; }

    public async Task<Uri> StartAsync()
    {
        if (app is not null)
        {
            // launchUri is set only after a successful start, so the Urls fallback covers an app
            // that was built but whose start threw; Single throws unless exactly one URL is
            // listed.
            return launchUri ?? new Uri(app.Urls.Single());
        }

        // The port is chosen by binding to port 0 and releasing it; the web app then binds that
        // same number.
        var port = FindFreePort();
        var url = $"http://127.0.0.1:{port}";
        var contentRoot = FindBlazorContentRoot();

        var options = new WebApplicationOptions
        {
            Args = devMode ? ["--dev"] : [],
            ApplicationName = typeof(DailyForecastWebApplication).Assembly.GetName().Name,
            ContentRootPath = contentRoot,
            EnvironmentName = devMode ? Environments.Development : Environments.Production,
        };

        app = DailyForecastWebApplication.Create(
            options,
            builder =>
            {
                builder.WebHost.UseUrls(url);
                builder.WebHost.UseWebRoot(Path.Combine(contentRoot, "wwwroot"));
                builder.WebHost.UseStaticWebAssets();
                builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.WpfHybrid.json"), optional: true, reloadOnChange: false);
                // Added after the JSON file, these values win for any shared key. Booleans become
                // "True" or "False", and a null LicenceState leaves every licensing entry null
                // except the two URLs and the two flags, which read "False".
                builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["DetailedErrors"] = devMode.ToString(),
                    ["Shell:IsDesktopShell"] = "true",
                    ["Shell:EnforceDesktopShell"] = "true",
                    ["Shell:AllowContextMenu"] = devMode.ToString(),
                    ["Licensing:Desktop:Source"] = LicenceState?.Source,
                    ["Licensing:Desktop:Message"] = LicenceState?.Message,
                    ["Licensing:Desktop:LicenceKey"] = LicenceState?.LicenceKey,
                    ["Licensing:Desktop:ProductCode"] = LicenceState?.Entitlement.ProductCode,
                    ["Licensing:Desktop:MachineSignature"] = LicenceState?.Entitlement.MachineSignature,
                    ["Licensing:Desktop:ApiBaseUrl"] = ApiBaseUrl,
                    ["Licensing:Desktop:ShopBaseUrl"] = ShopBaseUrl,
                    ["Licensing:Desktop:IsVerified"] = (LicenceState?.IsVerified ?? false).ToString(),
                    ["Licensing:Desktop:IsOnline"] = (LicenceState?.IsOnline ?? false).ToString(),
                    ["Licensing:Desktop:SignedEntitlement"] = LicenceState?.SignedEntitlement,
                    ["Licensing:Desktop:EntitlementJson"] = LicenceState is null
                        ? null
                        : JsonSerializer.Serialize(LicenceState.Entitlement, JsonOptions),
                });
            });

        await app.StartAsync();

        // The returned address is the root path plus a fixed query string, not the bare url.
        launchUri = new Uri(url + "/?dailyForecastShell=desktop");

        return launchUri;
    }

    public async ValueTask DisposeAsync()
    {
        if (app is null)
        {
            return;
        }

        await app.StopAsync(TimeSpan.FromSeconds(3));
        await app.DisposeAsync();
        // Clearing both fields lets StartAsync build a fresh app on a new port.
        app = null;
        launchUri = null;
    }

    private static int FindFreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    private static string FindBlazorContentRoot()
    {
        // Walks up from the output folder, for example bin/Debug/<framework>, looking for
        // src/DailyForecast.App with its project file, so a run from a source tree serves that
        // project's files; otherwise the output folder is the content root.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "src", "DailyForecast.App");
            if (File.Exists(Path.Combine(candidate, "DailyForecast.App.csproj")))
            {
                return candidate;
            }
        }

        return AppContext.BaseDirectory;
    }
}
