/*
 * Error page model that records which request failed, logs the exception captured by the
 * exception-handling middleware, and shows its full text only when the DetailedErrors setting is
 * on. Responses are never cached.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DailyForecast.App.Pages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel : PageModel
{
    private readonly ILogger<ErrorModel> logger;
    private readonly IConfiguration configuration;

    public ErrorModel(ILogger<ErrorModel> logger, IConfiguration configuration)
    {
        this.logger = logger;
        this.configuration = configuration;
    }

    public string? RequestId { get; set; }
    public string? ErrorDetails { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    public bool ShowDetails { get; private set; }

    public void OnGet()
    {
        // Prefers the current trace activity's id and falls back to the per-request identifier.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
        var exception = HttpContext.Features.Get<IExceptionHandlerPathFeature>()?.Error;
        if (exception is not null)
        {
            logger.LogError(exception, "Unhandled DailyForecast request error. RequestId: {RequestId}", RequestId);
        }

        // Defaults to false when the setting is absent, which leaves ErrorDetails null.
        ShowDetails = configuration.GetValue("DetailedErrors", false);
        ErrorDetails = ShowDetails
            ? exception?.ToString()
            : null;
    }
}
