using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Serialization;

namespace ExchangeReportPlus.Host.Services;

public sealed record RegistryConnection(string BaseUrl, string? ClientId, string? ClientSecret);

/// <summary>
/// Calls the report registry through the "MarketplaceRegistry" HttpClient: an OAuth
/// client-credentials token (reused until it expires), then the list and install calls.
/// Any failure throws; the secret never goes into an exception.
/// </summary>
public sealed class MarketplaceRegistryClient(IHttpClientFactory httpFactory)
{
    private readonly ConcurrentDictionary<string, (string Token, DateTimeOffset ExpiresUtc)> _tokens = new();

    public async Task<List<RegistryReportDto>> ListReportsAsync(RegistryConnection c, CancellationToken ct = default)
    {
        using var res = await SendAsync(c, HttpMethod.Get, "/api/reports", null, ct);
        return await res.Content.ReadFromJsonAsync<List<RegistryReportDto>>(ct) ?? [];
    }

    /// <summary>Records the install for this installation and returns the full (sealed) package.</summary>
    public async Task<RegistryReportDto> InstallAsync(RegistryConnection c, Guid reportId, string installationId, CancellationToken ct = default)
    {
        using var res = await SendAsync(c, HttpMethod.Post, $"/api/reports/{reportId}/install",
            new { installationId }, ct);
        return await res.Content.ReadFromJsonAsync<RegistryReportDto>(ct)
            ?? throw new InvalidOperationException("The registry returned no report package.");
    }

    private async Task<HttpResponseMessage> SendAsync(RegistryConnection c, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var http = httpFactory.CreateClient("MarketplaceRegistry");
        for (var retried = false; ; retried = true)
        {
            using var req = new HttpRequestMessage(method, c.BaseUrl + path) { Content = body is null ? null : JsonContent.Create(body) };
            req.Headers.Authorization = new("Bearer", await GetTokenAsync(http, c, ct));
            var res = await http.SendAsync(req, ct);
            if (res.StatusCode != HttpStatusCode.Unauthorized || retried)
                return res.EnsureSuccessStatusCode();
            // A token the registry no longer accepts (e.g. it restarted) is dropped and the call made once more with a new one.
            res.Dispose();
            _tokens.TryRemove(Key(c), out _);
        }
    }

    private async Task<string> GetTokenAsync(HttpClient http, RegistryConnection c, CancellationToken ct)
    {
        if (_tokens.TryGetValue(Key(c), out var cached) && cached.ExpiresUtc > DateTimeOffset.UtcNow)
            return cached.Token;
        if (string.IsNullOrWhiteSpace(c.ClientId) || string.IsNullOrWhiteSpace(c.ClientSecret))
            throw new InvalidOperationException("The marketplace OAuth client is not configured (MarketplaceSettings:ClientId / ClientSecret).");

        using var res = await http.PostAsync(c.BaseUrl + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = c.ClientId,
            ["client_secret"] = c.ClientSecret,
        }), ct);
        res.EnsureSuccessStatusCode();
        var token = await res.Content.ReadFromJsonAsync<TokenResponse>(ct);
        if (string.IsNullOrEmpty(token?.AccessToken))
            throw new InvalidOperationException("The registry returned no access token.");
        // Renewed half a minute before the registry's expiry.
        _tokens[Key(c)] = (token.AccessToken, DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn - 30));
        return token.AccessToken;
    }

    private static string Key(RegistryConnection c) => $"{c.BaseUrl}|{c.ClientId}|{c.ClientSecret}";

    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);
}
