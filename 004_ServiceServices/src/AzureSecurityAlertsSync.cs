/*
 * Supplies the Defender for Cloud security-alerts feed for one subscription at a time, staged
 * under the endpoint name azureSecurityAlerts.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class AzureSecurityAlertsSync : AzureArmPerSubscriptionSync
{
    public AzureSecurityAlertsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureSecurityAlerts";

    /// <summary>
    /// Uses a newer api-version than the secure-scores feed; the subscription id goes into the path
    /// and ListAsync from the base class makes the call.
    /// </summary>
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string sub, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{sub}/providers/Microsoft.Security/alerts?api-version=2022-01-01",
            accessToken, ct);
}
