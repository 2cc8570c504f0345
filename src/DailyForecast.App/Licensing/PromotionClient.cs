/*
 * Calls a licensing API to fetch the next promotion for a product, plan, profile and machine, and
 * to record a click on one. The base address is read from configuration on each call, and a
 * missing base makes both methods do nothing. The fetch returns null both for no base and for 204
 * or 404 responses.
 */
using SolvoVik.Licensing.Application;
using System.Net;
using System.Net.Http.Json;

namespace DailyForecast.App.Licensing;

public sealed class PromotionClient
{
    private HttpClient _httpClient;
    private Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public PromotionClient(HttpClient httpClient, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _httpClient = httpClient;
        _configuration = configuration;
    }

    public async Task<PromotionDto?> GetNextAsync(
        string productCode,
        string planName,
        string profileType,
        string machineSignature,
        CancellationToken cancellationToken = default)
    {
        var apiBaseUrl = this.ApiBaseUrl;

        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            return null;
        }

        var values = new Dictionary<string, string>
        {
            ["productCode"] = productCode,
            ["planName"] = planName,
            ["profileType"] = profileType,
            ["machineSignature"] = machineSignature
        };

        // The added trailing slash keeps the base's last path segment when the relative path is
        // resolved against it.
        var endpoint = new Uri(new Uri(apiBaseUrl.TrimEnd('/') + "/"), "api/licensing/promotions/next" + ToQueryString(values));

        using var response = await _httpClient.GetAsync(endpoint, cancellationToken);

        // 204 and 404 both mean no promotion is available rather than an error.
        if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // Any other non-success status throws here instead of returning null.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<PromotionDto>(cancellationToken);
    }

    public async Task TrackClickAsync(
        Guid promotionId,
        string planName,
        string profileType,
        string machineSignature,
        CancellationToken cancellationToken = default)
    {
        var apiBaseUrl = this.ApiBaseUrl;

        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            return;
        }

        var endpoint = new Uri(new Uri(apiBaseUrl.TrimEnd('/') + "/"), $"api/licensing/promotions/{promotionId}/click");

        // The response status is not checked, so only transport failures or cancellation reach the
        // caller.
        using var response = await _httpClient.PostAsJsonAsync(endpoint, new
        {
            planName,
            profileType,
            machineSignature
        }, cancellationToken);
    }

    /// <summary>
    /// The shared key takes priority over the desktop-specific one.
    /// </summary>
    private string? ApiBaseUrl =>
        _configuration["Licensing:ApiBaseUrl"] ?? _configuration["Licensing:Desktop:ApiBaseUrl"];

    private static string ToQueryString(Dictionary<string, string> values)
    {
        // Blank values are dropped, so an empty machine signature leaves out that parameter, and
        // all-blank input yields an empty string with no "?".
        var parts = values
            .Where(item => !string.IsNullOrWhiteSpace(item.Value))
            .Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value));

        var query = string.Join("&", parts);
        return string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query;
    }
}
