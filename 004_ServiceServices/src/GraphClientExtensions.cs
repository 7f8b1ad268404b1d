/*
 * Adds GetAllItemsByResourceAsync to IM365GraphClient: reads every value of a Graph list for a
 * resource with the current token of a ConnectorTokenSource, against the beta endpoint unless told
 * otherwise.
 */
using System.Text.Json;
using Application.ServiceInterfaces;

namespace Service.Services;

internal static class GraphClientExtensions
{
    /// <summary>Every value of a Graph list, read with the token source's current token.</summary>
    public static async Task<List<JsonElement>> GetAllItemsByResourceAsync(this IM365GraphClient graph,
        ConnectorTokenSource token, string resource, bool forBetaEndpoint = true, CancellationToken cancellationToken = default)
        => await graph.GetAllValuesAsync(resource, await token.GetAsync(cancellationToken), cancellationToken, forBetaEndpoint);
}
