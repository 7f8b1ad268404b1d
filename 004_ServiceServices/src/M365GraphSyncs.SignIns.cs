/*
 * Stages sign-ins created in the seven days before the sync runs as a single JSON array, and
 * returns how many values were stored.
 */
using System.Text.Json;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>
/// Rolling 7-day window of sign-ins (GET /auditLogs/signIns).
/// </summary>
public sealed class SignInsSync(
    IM365GraphClient graph,
    IM365StagingRepository repo) : IGraphEndpointSync
{
    public string Endpoint => "signIns";
    public string Resource => "M365";

    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        // Uses UtcNow with a literal Z and invariant culture, so a run at 09:30 UTC filters from
        // 09:30 UTC seven days earlier on any server locale.
        var cutoff = DateTime.UtcNow.AddDays(-7).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        // $top=999 sets the page size requested from Graph.
        var url =
            $"auditLogs/signIns?$filter=createdDateTime ge {cutoff}" +
            "&$top=999";

        var values = await graph.GetAllValuesAsync(url, accessToken, ct);
        var json = JsonSerializer.Serialize(values);
        await repo.InsertGraphJsonAsync(runId, Endpoint, json, ct);
        return values.Count;
    }
}
