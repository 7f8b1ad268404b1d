/*
 * Shared paging for ServiceNow Table API endpoints. The instance name comes from the
 * ServiceNow_Name global property. Each page is requested with sysparm_limit and a sysparm_offset
 * that grows by PageSize. All rows are held in memory and then staged in one insert under the
 * subclass's Endpoint, and the method returns their count.
 */
using System.Text.Json;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>
/// GET against the customer's ServiceNow Table API
/// (<c>https://{instance}.service-now.com/{path}</c>). The instance name
/// comes from the <c>ServiceNow_Name</c> GlobalProperty and is resolved per
/// run. Paginates with sysparm_limit/sysparm_offset until a short page comes
/// back (<see cref="PageSize"/> rows per page).
/// Subclasses supply only their Table API path and endpoint slug.
/// </summary>
public abstract partial class ServiceNowTableSync(
    IM365GraphClient graph,
    IM365StagingRepository repo) : IGraphEndpointSync
{
    public abstract string Endpoint { get; }
    public string Resource => "servicenow";

    /// <summary>Table API path + encoded query string, e.g. <c>api/now/table/sys_user?sysparm_display_value=true&amp;…</c>.</summary>
    protected abstract string PathAndQuery { get; }

    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        // Trimming makes a whitespace-only setting count as empty, so it fails here.
        var instance = (await repo.GetGlobalPropertyAsync("ServiceNow_Name", ct)).Trim();
        if (string.IsNullOrEmpty(instance))
            throw new InvalidOperationException(
                "ServiceNow_Name global is empty — set the instance name on the ServiceNow tab.");

        // PathAndQuery must already hold the '?' and its query, since the paging parameters are
        // appended with '&'.
        var baseUrl = $"https://{instance}.service-now.com/{PathAndQuery}&sysparm_limit={PageSize}";
        var rows = new List<JsonElement>();
        for (var offset = 0; ; offset += PageSize)
        {
            var response = await graph.GetObjectAsync(
                $"{baseUrl}&sysparm_offset={offset}", accessToken, ct);
            var pageCount = 0;
            // A null response, or one without a result array, counts as an empty page and ends
            // paging.
            if (response is { } page
                && page.TryGetProperty("result", out var el)
                && el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray())
                    rows.Add(item.Clone());
                pageCount = el.GetArrayLength();
            }
            // With a page size of 100 and 250 rows, offsets 0, 100 and 200 are fetched, and the
            // 50-row page stops the loop. A total that is an exact multiple of the page size costs
            // one extra, empty request.
            if (pageCount < PageSize) break;   // short page → last page.
        }

        await repo.InsertGraphJsonAsync(
            runId, Endpoint, JsonSerializer.Serialize(rows), ct);
        return rows.Count;
    }
}
