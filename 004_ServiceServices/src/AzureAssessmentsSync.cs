/*
 * Collects Defender for Cloud assessments and returns how many were stored. SyncAsync first
 * settles the subscription list, then fetches each subscription's assessments one after another
 * with the same access token. It writes everything in a single call only after every fetch has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>
/// Defender-for-Cloud assessments feed (ARM api version 2020-01-01).
/// Assessments are a per-subscription sub-collection under
/// <c>/subscriptions/{subId}/providers/Microsoft.Security/assessments</c>, so
/// this syncer iterates subscriptions and aggregates into one staging row
/// under endpoint <c>defenderForCloudAssessments</c>.
///
/// Subscription source: prefer the global setting <c>SubscriptionID</c>.
/// If empty, fall back to
/// <c>GET https://management.azure.com/subscriptions?api-version=2022-12-01</c>
/// and enumerate every subscription returned. Each assessment's
/// <c>subscriptionId</c> is injected as a top-level JSON field.
/// </summary>
public sealed partial class AzureAssessmentsSync : IGraphEndpointSync
{
    public AzureAssessmentsSync(IM365GraphClient graph, IM365StagingRepository repo,
        ILogger<AzureAssessmentsSync> log)
    {
        _graph = graph; _repo = repo; _log = log;
    }

    public string Endpoint => "defenderForCloudAssessments";
    public string Resource => "azure";

    public async Task<int> SyncAsync(Guid runId, string accessToken,
        CancellationToken ct = default)
    {
        var subs = new List<string>();
        // A blank or whitespace-only setting counts as unset; otherwise that one trimmed id is the
        // only subscription used and no discovery call is made.
        var fromGlobal = await _repo.GetGlobalPropertyAsync("SubscriptionID", ct);
        if (!string.IsNullOrWhiteSpace(fromGlobal))
        {
            subs.Add(fromGlobal.Trim());
        }
        else
        {
            foreach (var v in await _graph.GetAllValuesAsync(
                "https://management.azure.com/subscriptions?api-version=2022-12-01",
                accessToken, ct))
            {
                // Listing entries without a string subscriptionId are skipped rather than failing
                // the sync.
                if (v.TryGetProperty("subscriptionId", out var sid)
                    && sid.ValueKind == JsonValueKind.String)
                    subs.Add(sid.GetString()!);
            }
            _log.LogInformation(
                "defenderForCloudAssessments: SubscriptionID global empty; discovered {Count} subscription(s).",
                subs.Count);
        }

        var all = new JsonArray();
        foreach (var sub in subs)
        {
            var url = $"https://management.azure.com/subscriptions/{sub}/providers/Microsoft.Security/assessments?api-version=2020-01-01";
            foreach (var v in await _graph.GetAllValuesAsync(url, accessToken, ct))
            {
                // Each element is parsed again into a mutable copy so the subscriptionId field can
                // be set, which replaces any value of that name the assessment already had.
                var o = JsonNode.Parse(v.GetRawText())!.AsObject();
                o["subscriptionId"] = sub;
                all.Add(o);
            }
        }
        // The insert happens even when no assessments were found, and in that case it stores an
        // empty array.
        await _repo.InsertGraphJsonAsync(runId, Endpoint, all.ToJsonString(), ct);
        // The count is of assessments, not of subscriptions.
        return all.Count;
    }
}
