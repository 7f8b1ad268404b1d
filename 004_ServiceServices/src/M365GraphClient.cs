/*
 * Calls Microsoft Graph, Azure Resource Manager and ServiceNow over HttpClient with a bearer
 * token. Relative urls are read against the Graph base (v1.0, or beta when asked); absolute urls
 * on the real hosts are moved onto the bases set under OutsideServices in appsettings, so a
 * stand-in can answer. A list is read page by page along @odata.nextLink / nextLink. An error
 * answer throws HttpRequestException with its status code (429 and 404 included, as the syncs
 * catch them by code).
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Configuration;

namespace Service.Services;

public sealed class M365GraphClient(IHttpClientFactory http, IConfiguration cfg) : IM365GraphClient
{
    public async Task<List<JsonElement>> GetAllValuesAsync(string url, string accessToken, CancellationToken ct = default, bool forBetaEndpoint = false)
    {
        var values = new List<JsonElement>();
        for (string? next = url; next is not null;)
        {
            var page = await SendAsync(HttpMethod.Get, Resolve(next, forBetaEndpoint, cfg), null, accessToken, ct);
            if (page is not { } p) break;
            if (p.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Array)
                values.AddRange(v.EnumerateArray());
            next = p.TryGetProperty("@odata.nextLink", out var n) || p.TryGetProperty("nextLink", out n) ? n.GetString() : null;
        }
        return values;
    }

    public Task<JsonElement?> GetObjectAsync(string url, string accessToken, CancellationToken ct = default, bool forBetaEndpoint = false)
        => SendAsync(HttpMethod.Get, Resolve(url, forBetaEndpoint, cfg), null, accessToken, ct);

    public Task<JsonElement?> PostObjectAsync(string url, string body, string accessToken, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, Resolve(url, false, cfg), body, accessToken, ct);

    private async Task<JsonElement?> SendAsync(HttpMethod method, string url, string? body, string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await http.CreateClient().SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.ValueKind == JsonValueKind.Null ? null : doc.RootElement.Clone();
    }

    /// <summary>
    /// The url to call: a relative one under the Graph base and version; a real host's prefix
    /// swapped for its OutsideServices base ({instance} filled in for ServiceNow).
    /// </summary>
    internal static string Resolve(string url, bool beta, IConfiguration cfg)
    {
        var bases = cfg.GetSection("OutsideServices");
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return $"{bases["Graph"]}/{(beta ? "beta" : "v1.0")}/{url.TrimStart('/')}";
        foreach (var (real, key) in new[] { ("https://graph.microsoft.com", "Graph"), ("https://management.azure.com", "AzureResourceManager"), ("https://login.microsoftonline.com", "Login") })
            if (url.StartsWith(real + "/", StringComparison.OrdinalIgnoreCase))
                return bases[key] + url[real.Length..];
        var sn = Regex.Match(url, @"^https://([^./]+)\.service-now\.com(/.*)$", RegexOptions.IgnoreCase);
        return sn.Success ? bases["ServiceNow"]!.Replace("{instance}", sn.Groups[1].Value) + sn.Groups[2].Value : url;
    }
}
