/*
 * The base of the Azure Resource Manager feeds that are read one subscription at a time: takes the
 * subscription from the SubscriptionID global property, or lists them all, runs the feed's request
 * per subscription with its id injected into each row, and stages the rows as one JSON array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public abstract class AzureArmPerSubscriptionSync : IGraphEndpointSync
{
    protected AzureArmPerSubscriptionSync(IM365GraphClient graph, IM365StagingRepository repo)
    {
        Graph = graph;
        Repo = repo;
    }

    protected IM365GraphClient Graph { get; }
    protected IM365StagingRepository Repo { get; }
    public abstract string Endpoint { get; }
    public string Resource => "azure";

    protected abstract Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(string sub, string accessToken, CancellationToken ct);

    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        var subs = new List<string>();
        var fromGlobal = await Repo.GetGlobalPropertyAsync("SubscriptionID", ct);
        if (!string.IsNullOrWhiteSpace(fromGlobal))
            subs.Add(fromGlobal.Trim());
        else
            foreach (var v in await Graph.GetAllValuesAsync("https://management.azure.com/subscriptions?api-version=2022-12-01", accessToken, ct))
                if (v.TryGetProperty("subscriptionId", out var sid) && sid.ValueKind == JsonValueKind.String)
                    subs.Add(sid.GetString()!);

        var all = new JsonArray();
        foreach (var sub in subs)
            foreach (var node in await FetchForSubscriptionAsync(sub, accessToken, ct))
            {
                if (node is JsonObject o) o["subscriptionId"] = sub;
                all.Add(node);
            }
        await Repo.InsertGraphJsonAsync(runId, Endpoint, all.ToJsonString(), ct);
        return all.Count;
    }

    /// <summary>Every value of a paged ARM list, each as a mutable JSON node.</summary>
    protected async Task<IReadOnlyList<JsonNode>> ListAsync(string url, string accessToken, CancellationToken ct)
        => (await Graph.GetAllValuesAsync(url, accessToken, ct)).Select(v => JsonNode.Parse(v.GetRawText())!).ToList();
}
