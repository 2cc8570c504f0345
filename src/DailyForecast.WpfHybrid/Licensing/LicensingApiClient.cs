/*
 * Sends licensing requests as JSON to a configured base URL and returns the deserialized replies.
 * The three POST calls share one generic helper, and the key fetch issues a GET. Both paths first
 * check that the API is configured, make sure the base URL ends in exactly one slash, throw on a
 * non-success status, and throw when the body deserializes to null. Validation reuses the
 * activation response type.
 */
using System.Net.Http.Json;
using SolvoVik.Licensing.Application;

namespace DailyForecast.WpfHybrid.Licensing;

internal sealed class LicensingApiClient
{
    private readonly DesktopLicensingOptions options;
    private readonly HttpClient httpClient;

    public LicensingApiClient(DesktopLicensingOptions options)
    {
        this.options = options;
        // One client is created per instance and reused for every call, so any request that runs
        // past 15 seconds fails with a timeout.
        httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public async Task<TrialCheckInResponse> TrialCheckInAsync(TrialCheckInRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<TrialCheckInRequest, TrialCheckInResponse>("api/licensing/trial/check-in", request, cancellationToken);
    }

    public async Task<ActivateLicenceResponse> ActivateAsync(ActivateLicenceRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<ActivateLicenceRequest, ActivateLicenceResponse>("api/licensing/activate", request, cancellationToken);
    }

    public async Task<ActivateLicenceResponse> ValidateAsync(ValidateLicenceRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<ValidateLicenceRequest, ActivateLicenceResponse>("api/licensing/validate", request, cancellationToken);
    }

    public async Task<TrustedPublicKeysResponse> GetTrustedPublicKeysAsync(CancellationToken cancellationToken = default)
    {
        if (!options.IsApiConfigured)
        {
            throw new InvalidOperationException("Licensing API base URL is not configured.");
        }

        var baseUri = new Uri(options.ApiBaseUrl.TrimEnd('/') + "/");
        var response = await httpClient.GetAsync(new Uri(baseUri, $"api/licensing/.well-known/keys/{options.ProductCode}"), cancellationToken);
        // Any non-2xx status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<TrustedPublicKeysResponse>(cancellationToken);
        // A body that deserializes to null, such as the JSON literal null, becomes an exception
        // instead of a null result.
        return payload ?? throw new InvalidOperationException("Licensing API returned an empty public key response.");
    }

    /// <summary>
    /// The path must be relative without a leading slash, because a leading slash would resolve
    /// against the host root and drop the base path.
    /// </summary>
    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken)
    {
        if (!options.IsApiConfigured)
        {
            throw new InvalidOperationException("Licensing API base URL is not configured.");
        }

        var baseUri = new Uri(options.ApiBaseUrl.TrimEnd('/') + "/");
        var response = await httpClient.PostAsJsonAsync(new Uri(baseUri, path), request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken);
        return payload ?? throw new InvalidOperationException("Licensing API returned an empty response.");
    }
}
