/*
 * Interfaces for the connectors' web calls: a client that reads and posts JSON with a bearer token
 * against Microsoft Graph, Azure Resource Manager and ServiceNow; one endpoint's sync, which
 * fetches its data and stages it under a run; and the service that gets client-credential access
 * tokens, with the token record it returns.
 */
using System.Text.Json;
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>
/// Calls Microsoft Graph, Azure Resource Manager and ServiceNow with a bearer token. A relative
/// url is read against the Graph base (beta when asked); a list follows its next links to the end.
/// An error answer throws HttpRequestException carrying its status code.
/// </summary>
public interface IM365GraphClient
{
    Task<List<JsonElement>> GetAllValuesAsync(string url, string accessToken, CancellationToken ct = default, bool forBetaEndpoint = false);
    Task<JsonElement?> GetObjectAsync(string url, string accessToken, CancellationToken ct = default, bool forBetaEndpoint = false);
    Task<JsonElement?> PostObjectAsync(string url, string body, string accessToken, CancellationToken ct = default);
}

/// <summary>One endpoint of a connector run: fetches its data and stages it under the run.</summary>
public interface IGraphEndpointSync
{
    string Endpoint { get; }
    string Resource { get; }
    Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default);
}

/// <summary>Client-credential access tokens from the token endpoint.</summary>
public interface IM365TokenService
{
    Task<TokenResult> GetTokenAsync(MsTokenOptions options, CancellationToken ct = default);
}

public sealed record TokenResult(string AccessToken, DateTimeOffset ExpiresOn);
