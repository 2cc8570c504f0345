/*
 * Starts the real web app from DailyForecastWebApplication.Create on a loopback port chosen by the
 * OS, with a SQLite file in a per-instance temp directory, and sends real HTTP requests. Args
 * builds the command-line switches and appends any extras. StartAsync starts the host and returns
 * a client bound to its first listening URL; the client follows no redirects and keeps cookies, so
 * redirect and cookie responses can be inspected raw. Each app is disposed with await using, and
 * Dispose clears pooled SQLite connections before deleting the directory.
 */
using System.Net;
using DailyForecast.App;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace DailyForecast.Tests.Web;

/// <summary>Jobs of the web app: the real DailyForecastWebApplication on a loopback port with a SQLite file.</summary>
public sealed class WebApplicationTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("dailyforecast-web-").FullName;

    public void Dispose()
    {
        // Pooled connections can keep the database file open; clearing them first lets the
        // recursive delete remove it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// Port 0 makes the OS pick a free port, so tests never clash over a fixed one.
    /// </summary>
    private string[] Args(params string[] extra) =>
    [
        "--urls=http://127.0.0.1:0", "--Database:Provider=SQLite",
        $"--Database:ConnectionString=Data Source={Path.Combine(directory, "data", "dailyforecast.db")}", .. extra
    ];

    private static async Task<(WebApplication App, HttpClient Client)> StartAsync(WebApplication app)
    {
        await app.StartAsync();
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true })
        {
            // Urls holds the address actually bound only after start, which is why the client is
            // created after StartAsync.
            BaseAddress = new Uri(app.Urls.First())
        };
        return (app, client);
    }

    [Fact]
    public async Task ServesDashboardAtRootAndDashboardWithRadzenAssets()
    {
        var (app, client) = await StartAsync(DailyForecastWebApplication.Create(Args()));
        await using var _ = app;
        // The root and /dashboard must serve the same dashboard page with the Radzen and Blazor
        // assets.
        foreach (var path in new[] { "/", "/dashboard" })
        {
            var html = await client.GetStringAsync(path);
            Assert.Contains("<title>Dashboard - DailyForecast</title>", html);
            Assert.Contains("Opening cash", html);
            Assert.Contains("_content/Radzen.Blazor/css/default.css", html);
            Assert.Contains("_content/Radzen.Blazor/Radzen.Blazor.js", html);
            Assert.Contains("_framework/blazor.server.js", html);
        }
    }

    [Fact]
    public async Task DevSwitchShowsDetailedErrorsAndUnknownPathShowsNotFound()
    {
        foreach (var dev in new[] { true, false })
        {
            var app = DailyForecastWebApplication.Create(dev ? Args("--dev") : Args());
            // The throwing endpoint is mapped before start, so it exists in both modes.
            app.MapGet("/boom", string () => throw new InvalidOperationException("Boom for the test."));
            var (_, client) = await StartAsync(app);
            // Each iteration's app is disposed when that iteration ends, before the next one is
            // created.
            await using var __ = app;
            var response = await client.GetAsync("/boom");
            var body = await response.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // Only the --dev run shows the exception message, and only the other run shows the
            // generic error text.
            Assert.Equal(dev, body.Contains("Boom for the test."));
            Assert.Equal(!dev, body.Contains("An error occurred while processing your request."));
            Assert.Contains("Sorry, there's nothing at this address.", await client.GetStringAsync("/no-such-page"));
        }
    }

    [Fact]
    public async Task EnforcedDesktopShellRefusesPlainRequestsAndPassesTheMarkedBrowser()
    {
        var (app, client) = await StartAsync(DailyForecastWebApplication.Create(Args("--Shell:EnforceDesktopShell=true")));
        await using var _ = app;
        // A plain request without the desktop marker is refused with 403 and an explanatory body.
        var refused = await client.GetAsync("/dashboard");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("must be run from the desktop application", await refused.Content.ReadAsStringAsync());

        // The marker query sets the shell cookie. The client keeps cookies, so the later request
        // without the marker passes.
        var marked = await client.GetAsync("/?dailyForecastShell=desktop");
        Assert.Equal(HttpStatusCode.OK, marked.StatusCode);
        Assert.Contains(marked.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith("DailyForecast.DesktopShell=1"));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/dashboard")).StatusCode);
    }

    [Fact]
    public void BlankMongoDbConnectionStringWithADatabaseNameTakesTheLocalServerThatProductionRefuses()
    {
        // Called without Args, so the only database settings given are the MongoDB ones, and
        // Create must throw before any host starts.
        var error = Assert.Throws<InvalidOperationException>(() => DailyForecastWebApplication.Create(["--MongoDb:ConnectionString=", "--MongoDb:DatabaseName=forecast"]));
        Assert.Contains("Refusing to start with localhost", error.Message);
    }

    [Fact]
    public async Task SignInOnSendsAnonymousVisitorsToSignInAndTenantWithoutClientStopsStartUp()
    {
        // A tenant without a client id must fail in Create, before start.
        var error = Assert.Throws<InvalidOperationException>(() => DailyForecastWebApplication.Create(Args("--AzureAd:TenantId=contoso-tenant")));
        Assert.Contains("Configure AzureAd:ClientId", error.Message);

        // The identity provider's metadata is given here, as no network reaches it.
        var (app, client) = await StartAsync(DailyForecastWebApplication.Create(
            Args("--AzureAd:TenantId=contoso-tenant", "--AzureAd:ClientId=00000000-0000-0000-0000-000000000001"),
            builder => builder.Services.PostConfigure<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme, options =>
            {
                options.Configuration = new OpenIdConnectConfiguration { AuthorizationEndpoint = "https://idp.test/authorize" };
                // The static manager always returns this fixed configuration, so sign-in can build
                // its redirect without fetching metadata.
                options.ConfigurationManager = new StaticConfigurationManager<OpenIdConnectConfiguration>(options.Configuration);
            })));
        await using var _ = app;
        var response = await client.GetAsync("/dashboard");
        // An anonymous request must get a raw 302 to the authorize endpoint, with client_id first
        // in the query.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("https://idp.test/authorize?client_id=00000000-0000-0000-0000-000000000001", response.Headers.Location!.ToString());
    }
}
