/*
 * Builds and configures the ASP.NET Core host for a server-side Blazor app. Database and
 * authentication settings are layered from their settings files into configuration. From those
 * settings it chooses an optional Microsoft Entra sign-in with role-based policies and one of
 * three repository back ends, then registers the forecasting services as singletons. The request
 * pipeline it assembles is: error handling, static files, an optional desktop-shell gate, routing,
 * authentication and authorization, then controllers, the Blazor hub and the `/_Host` fallback
 * page.
 */
using DailyForecast.Application;
using DailyForecast.App.Licensing;
using DailyForecast.Engine;
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Web;
using Microsoft.Identity.Web.UI;
using Radzen;
using System.Net;
using System.Security.Claims;

namespace DailyForecast.App;

/// <summary>
/// Builds the DailyForecast web host.
/// </summary>
public static class DailyForecastWebApplication
{
    /// <summary>
    /// Creates the web application.
    /// </summary>
    /// <param name="args">The command-line arguments supplied to the host.</param>
    /// <param name="configureBuilder">An optional callback that can customise the builder before the host is built.</param>
    /// <returns>The configured <see cref="WebApplication"/>.</returns>
    public static WebApplication Create(string[] args, Action<WebApplicationBuilder>? configureBuilder = null) =>
        Create(new WebApplicationOptions { Args = args, ApplicationName = typeof(DailyForecastWebApplication).Assembly.GetName().Name }, configureBuilder);

    /// <summary>
    /// Creates the web application.
    /// </summary>
    /// <param name="options">The options used by <see cref="WebApplication.CreateBuilder(WebApplicationOptions)"/>.</param>
    /// <param name="configureBuilder">An optional callback that can customise the builder before the host is built.</param>
    /// <returns>The configured <see cref="WebApplication"/>.</returns>
    public static WebApplication Create(WebApplicationOptions options, Action<WebApplicationBuilder>? configureBuilder = null)
    {
        // When the caller gives no application name, the options are rebuilt with this assembly's
        // name and the other fields are copied; a non-blank name passes the caller's options
        // through unchanged.
        var webApplicationOptions = string.IsNullOrWhiteSpace(options.ApplicationName)
            ? new WebApplicationOptions
            {
                Args = options.Args,
                ApplicationName = typeof(DailyForecastWebApplication).Assembly.GetName().Name,
                ContentRootPath = options.ContentRootPath,
                EnvironmentName = options.EnvironmentName,
                WebRootPath = options.WebRootPath
            }
            : options;
        var builder = WebApplication.CreateBuilder(webApplicationOptions);
        // The callback runs before the settings files are added, so any configuration source it
        // adds is overridden by those files and the in-memory values below for the same keys.
        configureBuilder?.Invoke(builder);

        // Both settings files are optional, so a missing file simply contributes no keys; reload
        // is off, so edits take effect only on restart.
        builder.Configuration.AddJsonFile(DatabaseSettingsStore.GetSettingsFilePath(), optional: true, reloadOnChange: false);
        builder.Configuration.AddJsonFile(AuthenticationSettingsStore.GetSettingsFilePath(), optional: true, reloadOnChange: false);
        // Authentication settings are read only after both JSON files are in place. The result of
        // `ToConfiguration` is then layered on top, so later reads such as the `AzureAd` section
        // at registration see those values rather than the raw ones.
        var authenticationOptions = ReadAuthenticationOptions(builder.Configuration);
        builder.Configuration.AddInMemoryCollection(AuthenticationSettingsStore.ToConfiguration(authenticationOptions));
        // `--dev`, matched case-insensitively among the original args, only sets `DetailedErrors`,
        // which later selects the developer exception page.
        if (options.Args?.Contains("--dev", StringComparer.OrdinalIgnoreCase) == true)
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DetailedErrors"] = "true"
            });
        // Default logging providers are replaced so only console and debug output remain.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Logging.AddDebug();

        // These values are copied into locals because the option callbacks and policy lambdas
        // below capture them and run after this method returns.
        var authEnabled = authenticationOptions.Enabled;
        var logTokenValidatedEvents = authenticationOptions.LogTokenValidatedEvents;
        var requiredRoleUser = authenticationOptions.EffectiveRequiredRoleUser;
        var requiredRoleAdmin = authenticationOptions.EffectiveRequiredRoleAdmin;
        if (authEnabled)
        {
            var azureAdSection = builder.Configuration.GetSection("AzureAd");
            // When authentication is on, a blank `ClientId` or `TenantId` stops startup here
            // instead of failing later at sign-in.
            if (string.IsNullOrWhiteSpace(azureAdSection["ClientId"]) || string.IsNullOrWhiteSpace(azureAdSection["TenantId"]))
                throw new InvalidOperationException(
                    "Microsoft Entra authentication is enabled because AzureAd:TenantId has a value. Configure AzureAd:ClientId, or clear AzureAd:TenantId for local development.");

            builder.Services.AddAuthentication(OpenIdConnectDefaults.AuthenticationScheme)
                .AddMicrosoftIdentityWebApp(azureAdSection);
            builder.Services.Configure<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme, options =>
            {
                // Setting the role claim type to `ClaimTypes.Role` makes `RequireRole` in the
                // policies and the role list in the log below read the same claim.
                options.TokenValidationParameters.RoleClaimType = System.Security.Claims.ClaimTypes.Role;
                if (logTokenValidatedEvents)
                {
                    // Any handler already assigned is captured and awaited first, so adding the
                    // log does not replace earlier token-validation logic.
                    var existingOnTokenValidated = options.Events.OnTokenValidated;
                    options.Events.OnTokenValidated = async context =>
                    {
                        if (existingOnTokenValidated is not null)
                            await existingOnTokenValidated(context);

                        // The logger is resolved per request from the request's services under a
                        // fixed category name.
                        var logger = context.HttpContext.RequestServices
                            .GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()
                            .CreateLogger("DailyForecast.Authentication");
                        var principal = context.Principal;
                        // Missing values are logged as `(unknown)` or `(none)`, and a null
                        // principal yields an empty role list.
                        logger.LogInformation(
                            "Token validated for {Name}. ObjectId: {ObjectId}. Role claims: {Roles}",
                            principal?.Identity?.Name ?? "(unknown)",
                            principal?.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ?? "(none)",
                            string.Join(", ", principal?.FindAll(System.Security.Claims.ClaimTypes.Role).Select(claim => claim.Value) ?? []));
                    };
                }
            });
        }

        builder.Services.AddAuthorization(options =>
        {
            if (authEnabled)
            {
                // `RequireRole` with two roles passes when the user holds either one, so admins
                // also satisfy the user policy.
                options.AddPolicy("ForecastUser", policy => policy
                    .RequireAuthenticatedUser()
                    .RequireRole(requiredRoleUser, requiredRoleAdmin));
                options.AddPolicy("ForecastAdmin", policy => policy
                    .RequireAuthenticatedUser()
                    .RequireRole(requiredRoleAdmin));
                // The fallback policy applies to every endpoint that has no authorization metadata
                // of its own, with the same rule as `ForecastUser`. When authentication is off, no
                // policies or fallback are added.
                options.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .RequireRole(requiredRoleUser, requiredRoleAdmin)
                    .Build();
            }
        });
        // The Microsoft Identity UI controllers are registered whether or not authentication is
        // enabled.
        builder.Services.AddControllersWithViews()
            .AddMicrosoftIdentityUI();
        builder.Services.AddRazorPages();
        var blazorBuilder = builder.Services.AddServerSideBlazor();
        if (authEnabled)
            blazorBuilder.AddMicrosoftIdentityConsentHandler();

        var databaseOptions = ReadDatabaseOptions(builder.Configuration);
        if (databaseOptions.Provider == DatabaseProvider.MongoDb
            && !builder.Environment.IsDevelopment()
            && !builder.Configuration.GetValue("Shell:IsDesktopShell", false))
        {
            // This is a plain substring test on the effective connection string, ignoring case.
            if (databaseOptions.EffectiveConnectionString.Contains("localhost", StringComparison.OrdinalIgnoreCase)
                || databaseOptions.EffectiveConnectionString.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                if (!builder.Configuration.GetValue("MongoDb:AllowLocalhostInProduction", false))
                {
                    throw new InvalidOperationException(
                        "Production requires a persistent MongoDb connection string. " +
                        "Refusing to start with localhost because that can point at an empty deployment-local database.");
                }
            }
        }
        // The same options instances registered here are also the ones `RegisterDatabaseProvider`
        // reads, so the injected settings and the chosen provider agree.
        builder.Services.AddSingleton(databaseOptions);
        builder.Services.AddSingleton<DatabaseSettingsStore>();
        builder.Services.AddSingleton(authenticationOptions);
        builder.Services.AddSingleton<AuthenticationSettingsStore>();
        RegisterDatabaseProvider(builder.Services, databaseOptions);
        builder.Services.AddHttpClient<DailyForecast.App.Licensing.PromotionClient>();
        builder.Services.AddRadzenComponents();
        // Every forecasting service is a singleton, so one instance is shared across all requests
        // and Blazor circuits.
        builder.Services.AddSingleton<IForecastCalculationEngine, ForecastCalculationEngine>();
        builder.Services.AddSingleton<ForecastCalculationService>();
        builder.Services.AddSingleton<ForecastPlanService>();
        builder.Services.AddSingleton<ForecastScenarioService>();
        builder.Services.AddSingleton<ScenarioComparisonService>();
        builder.Services.AddSingleton<ApplicationPreferencesStore>();
        builder.Services.AddSingleton<ForecastWorkspaceStore>();
        builder.Services.AddSingleton<ILicenceFeatureService, LicenceFeatureService>();

        var app = builder.Build();

        // Both flags are read from the final configuration, so command-line, settings-file and
        // in-memory sources all count.
        var enforceDesktopShell = builder.Configuration.GetValue("Shell:EnforceDesktopShell", false);
        // `Shell:AllowContextMenu` also turns on the developer exception page, as does
        // `DetailedErrors`.
        var detailedErrors = builder.Configuration.GetValue("DetailedErrors", false)
            || builder.Configuration.GetValue("Shell:AllowContextMenu", false);
        if (detailedErrors)
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
        }

        // Static files are served before the shell gate, so assets load even without the desktop
        // marker.
        app.UseStaticFiles();
        if (enforceDesktopShell)
        {
            // When enforced, every other request must either carry `dailyForecastShell=desktop` in
            // the query or already hold the marker cookie. Anything else receives a 403 HTML page.
            app.Use(async (context, next) =>
            {
                if (string.Equals(context.Request.Query["dailyForecastShell"], "desktop", StringComparison.OrdinalIgnoreCase))
                {
                    // The query parameter sets an HttpOnly, Strict-SameSite marker cookie, so
                    // later requests without the parameter still pass through the cookie check.
                    context.Response.Cookies.Append(
                        "DailyForecast.DesktopShell",
                        "1",
                        new CookieOptions
                        {
                            HttpOnly = true,
                            IsEssential = true,
                            SameSite = SameSiteMode.Strict
                        });
                    // The cookie is appended before `next` runs, so the header is written before
                    // the downstream response starts.
                    await next();
                    return;
                }

                // Only the exact value `1` is accepted; any other cookie value falls through to
                // the 403 page.
                if (context.Request.Cookies.TryGetValue("DailyForecast.DesktopShell", out var shellMarker)
                    && shellMarker == "1")
                {
                    await next();
                    return;
                }

                // The blocked branch never calls `next`, so routing, authentication and endpoints
                // do not run for that request.
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync("""
                <!DOCTYPE html>
                <html lang="en">
                <head>
                    <meta charset="utf-8" />
                    <meta name="viewport" content="width=device-width, initial-scale=1.0" />
                    <title>DailyForecast</title>
                    <style>
                        body {
                            margin: 0;
                            min-height: 100vh;
                            display: grid;
                            place-items: center;
                            background: #232333;
                            color: #f5f6ff;
                            font-family: Inter, Segoe UI, Arial, sans-serif;
                        }

                        main {
                            max-width: 560px;
                            padding: 32px;
                            text-align: center;
                        }

                        h1 {
                            margin: 0 0 12px;
                            font-size: 32px;
                        }

                        p {
                            margin: 0;
                            color: #b8bcf0;
                            font-size: 17px;
                            line-height: 1.5;
                        }
                    </style>
                </head>
                <body>
                    <main>
                        <h1>DailyForecast</h1>
                        <p>DailyForecast must be run from the desktop application.</p>
                    </main>
                </body>
                </html>
                """);
            });
        }

        // Routing has to come before authentication and authorization, so the authorization
        // middleware sees the matched endpoint and its policy metadata.
        app.UseRouting();
        if (authEnabled)
        {
            // Authentication runs only when enabled; without it no policies exist, so the
            // authorization middleware has nothing to enforce.
            app.UseAuthentication();
        }
        app.UseAuthorization();

        app.MapControllers();
        app.MapBlazorHub();
        // Any route not matched by a controller or the hub is served the `/_Host` page.
        app.MapFallbackToPage("/_Host");

        return app;
    }

    /// <summary>
    /// The database provider is resolved in three steps. An explicit `Database:Provider` wins, then
    /// any `MongoDb` keys, and otherwise the parameterless `DatabaseProviderOptions` defaults
    /// apply.
    /// </summary>
    private static DatabaseProviderOptions ReadDatabaseOptions(IConfiguration configuration)
    {
        var rawProvider = configuration["Database:Provider"];
        // The provider name is parsed case-insensitively; an unrecognised or missing value falls
        // through to the MongoDB checks.
        if (Enum.TryParse<DatabaseProvider>(rawProvider, ignoreCase: true, out var provider))
        {
            // Without `Database:ConnectionString`, the SQLite default string is used, even for
            // other providers. The connection string counts as protected when the flag says so or
            // when `ConnectionStringProtector` recognises the raw value.
            return new DatabaseProviderOptions
            {
                Provider = provider,
                ConnectionString = configuration["Database:ConnectionString"]
                    ?? DatabaseProviderOptions.DefaultSqliteConnectionString,
                DatabaseName = configuration["Database:DatabaseName"] ?? "dailyForecast",
                ConnectionStringProtected = configuration.GetValue("Database:ConnectionStringProtected", false)
                    || ConnectionStringProtector.IsProtected(configuration["Database:ConnectionString"] ?? string.Empty)
            };
        }

        if (!string.IsNullOrWhiteSpace(configuration["MongoDb:ConnectionString"]) ||
            !string.IsNullOrWhiteSpace(configuration["MongoDb:DatabaseName"]))
        {
            var connectionString = string.IsNullOrWhiteSpace(configuration["MongoDb:ConnectionString"])
                ? "mongodb://localhost:27017"
                : configuration["MongoDb:ConnectionString"]!;
            return new DatabaseProviderOptions
            {
                Provider = DatabaseProvider.MongoDb,
                ConnectionString = connectionString,
                DatabaseName = configuration["MongoDb:DatabaseName"] ?? "dailyForecast",
                ConnectionStringProtected = ConnectionStringProtector.IsProtected(configuration["MongoDb:ConnectionString"] ?? string.Empty)
            };
        }

        return new DatabaseProviderOptions();
    }

    /// <summary>
    /// Raw configuration strings, possibly null, are passed through and `FromConfiguration` builds
    /// the options from them, including the legacy single `RequiredRole` key alongside the user and
    /// admin roles.
    /// </summary>
    private static AuthenticationSettingsOptions ReadAuthenticationOptions(IConfiguration configuration) =>
        AuthenticationSettingsStore.FromConfiguration(
            configuration["AzureAd:Instance"],
            configuration["AzureAd:Domain"],
            configuration["AzureAd:TenantId"],
            configuration["AzureAd:ClientId"],
            configuration["AzureAd:CallbackPath"],
            configuration["AzureAd:SignedOutCallbackPath"],
            configuration["Authentication:RequiredRole"],
            configuration["Authentication:RequiredRoleUser"],
            configuration["Authentication:RequiredRoleAdmin"],
            configuration["Authentication:LogTokenValidatedEvents"],
            configuration["Authentication:SettingsProtected"]);

    /// <summary>
    /// `IRepository&lt;&gt;` is registered as an open generic, so any entity type resolves to the
    /// chosen repository implementation.
    /// </summary>
    private static void RegisterDatabaseProvider(IServiceCollection services, DatabaseProviderOptions options)
    {
        switch (options.Provider)
        {
            case DatabaseProvider.MongoDb:
                // MongoDB receives `EffectiveConnectionString` rather than the raw
                // `ConnectionString`.
                services.AddSingleton(new MongoDbOptions
                {
                    ConnectionString = options.EffectiveConnectionString,
                    DatabaseName = options.DatabaseName
                });
                services.AddSingleton<MongoDbContext>();
                services.AddSingleton(typeof(IRepository<>), typeof(MongoRepository<>));
                break;
            case DatabaseProvider.SqlServer:
                services.AddSingleton<IRelationalConnectionFactory, SqlServerConnectionFactory>();
                services.AddSingleton(typeof(IRepository<>), typeof(RelationalDocumentRepository<>));
                break;
            // Any provider other than MongoDB or SQL Server, including the defaults, gets the
            // SQLite connection factory.
            default:
                services.AddSingleton<IRelationalConnectionFactory, SqliteConnectionFactory>();
                services.AddSingleton(typeof(IRepository<>), typeof(RelationalDocumentRepository<>));
                break;
        }
    }
}
