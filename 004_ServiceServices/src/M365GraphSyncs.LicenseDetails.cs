/*
 * Builds one run's licenseDetails rows from the user list already staged under "users". It calls
 * users/{id}/licenseDetails for each user id, up to four calls at once, and stamps every returned
 * object with that user's id in msid. Results are kept by user index, so the final array follows
 * the staged user order rather than the order calls finish. Users whose call returns 404 are
 * counted and logged; any other failure stops the sync before anything is inserted.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>
/// Per-user license details (GET /users/{id}/licenseDetails) for every user
/// landed by the users endpoint earlier in the same run. Each row is tagged
/// with the owning user's id in <c>msid</c>.
/// </summary>
public sealed class LicenseDetailsSync(
    IM365GraphClient graph,
    IM365StagingRepository repo,
    ILogger<LicenseDetailsSync> log) : IGraphEndpointSync
{
    public string Endpoint => "licenseDetails";
    public string Resource => "M365";

    // 404 on /users/{id}/licenseDetails is counted and skipped rather than
    // aborting the whole endpoint.
    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        // Depends on the users endpoint having run earlier in this workflow.
        var usersRaw = await repo.GetGraphJsonAsync(runId, "users", ct);
        if (usersRaw is null)
            throw new InvalidOperationException(
                "licenseDetails requires the 'users' endpoint to have landed earlier in this run.");

        var userIds = new List<string>();
        // The root must be a JSON array. Entries without a string id are dropped, so an empty or
        // id-less list inserts "[]" and returns 0.
        using (var usersDoc = JsonDocument.Parse(usersRaw))
            foreach (var u in usersDoc.RootElement.EnumerateArray())
                if (u.TryGetProperty("id", out var idEl)
                    && idEl.ValueKind == JsonValueKind.String)
                    userIds.Add(idEl.GetString()!);

        // There is one slot per user index, and each task writes only its own slot, so no lock is
        // needed. A slot left null marks a 404 user: with three users and the second missing, this
        // holds [list, null, list].
        var perUser = new List<JsonObject>?[userIds.Count];
        var skipped = 0;

        await Parallel.ForEachAsync(
            Enumerable.Range(0, userIds.Count),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (i, token) =>
            {
                var userId = userIds[i];
                IReadOnlyList<JsonElement> values;
                try
                {
                    values = await graph.GetAllValuesAsync(
                        $"users/{userId}/licenseDetails", accessToken, token);
                }
                catch (HttpRequestException httpEx) when (httpEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // Several tasks can hit a 404 at the same time, hence the atomic increment.
                    Interlocked.Increment(ref skipped);
                    return;
                }

                var enriched = new List<JsonObject>(values.Count);
                foreach (var v in values)
                {
                    // JsonElement is read-only, so each value is re-parsed into a mutable
                    // JsonObject before msid is set; this expects every value to be an object.
                    var obj = JsonNode.Parse(v.GetRawText())!.AsObject();
                    obj["msid"] = userId;
                    enriched.Add(obj);
                }
                perUser[i] = enriched;
            });

        // Flattened in user order; each row carries its own msid.
        var all = new JsonArray();
        foreach (var list in perUser)
            if (list is not null)
                foreach (var o in list) all.Add(o);

        if (skipped > 0)
            log.LogWarning(
                "licenseDetails: {Skipped} of {Total} user(s) returned 404 and were skipped.",
                skipped, userIds.Count);

        await repo.InsertGraphJsonAsync(runId, Endpoint, all.ToJsonString(), ct);
        return all.Count;
    }
}
