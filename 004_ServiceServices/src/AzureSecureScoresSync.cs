/*
 * Supplies the Defender for Cloud secure-scores feed for one subscription at a time, staged under
 * the endpoint name azureSecureScores.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class AzureSecureScoresSync : AzureArmPerSubscriptionSync
{
    public AzureSecureScoresSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureSecureScores";

    /// <summary>
    /// Puts the subscription id into the ARM path and leaves the request and the handling of its
    /// result to ListAsync from the base class.
    /// </summary>
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string sub, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{sub}/providers/Microsoft.Security/secureScores?api-version=2020-01-01",
            accessToken, ct);
}
