/*
 * Gets client-credential access tokens over HttpClient: posts the connector's client id and secret
 * to its token endpoint (ServiceNow's oauth_token.do, or the tenant's v2.0 token endpoint with the
 * .default scope of Graph or Resource Manager) and reads access_token and expires_in.
 */
using System.Text.Json;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Configuration;

namespace Service.Services;

public sealed class M365TokenService(IHttpClientFactory http, IConfiguration cfg) : IM365TokenService
{
    public async Task<TokenResult> GetTokenAsync(MsTokenOptions options, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = options.ClientId,
            ["client_secret"] = options.ClientSecret,
        };
        if (!string.Equals(options.ConnectorType, "servicenow", StringComparison.OrdinalIgnoreCase))
            form["scope"] = string.Equals(options.ConnectorType, "azure", StringComparison.OrdinalIgnoreCase)
                ? "https://management.azure.com/.default"
                : "https://graph.microsoft.com/.default";
        var endpoint = options.TokenEndpoint ?? $"https://login.microsoftonline.com/{options.TenantId}/oauth2/v2.0/token";
        using var resp = await http.CreateClient().PostAsync(M365GraphClient.Resolve(endpoint, false, cfg), new FormUrlEncodedContent(form), ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        return new TokenResult(root.GetProperty("access_token").GetString()!,
            DateTimeOffset.UtcNow.AddSeconds(root.GetProperty("expires_in").GetInt32()));
    }
}
