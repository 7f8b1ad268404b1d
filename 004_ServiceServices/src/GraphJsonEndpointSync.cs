/*
 * Fetches Microsoft Graph data and writes it as JSON into staging storage keyed by run id and
 * endpoint name. GraphJsonEndpointSync serializes one URL's list of values unchanged.
 * IntuneDeviceDetailSync reads the intuneManagedDevices JSON already stored for the same run, so
 * that sync must be stored first. It then fetches each device's detail, up to four at a time, and
 * adds windowsProtectionState for Windows devices. Both return the number of items stored.
 */
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Service.Services;

/// <summary>
/// "Plain" JSON endpoint sync — fetch the endpoint's JSON values from Microsoft Graph and persist them
/// as returned, with no interpretation. One instance per endpoint.
/// </summary>
public sealed class GraphJsonEndpointSync : IGraphEndpointSync
{
    /// <summary>
    /// Passed straight to GetAllValuesAsync; the class adds no query text of its own.
    /// </summary>
    private readonly string _url;
    private readonly IM365GraphClient _graph;
    private readonly IM365StagingRepository _repo;

    public GraphJsonEndpointSync(string endpoint, string url, string resource,
        IM365GraphClient graph, IM365StagingRepository repo)
    {
        Endpoint = endpoint;
        _url = url;
        Resource = resource;
        _graph = graph;
        _repo = repo;
    }

    public string Endpoint { get; }
    public string Resource { get; }

    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        // The beta flag is set only when Resource equals "M365" exactly, by case-sensitive
        // comparison.
        var values = await _graph.GetAllValuesAsync(_url, accessToken, ct, forBetaEndpoint: Resource == "M365");
        var json = JsonSerializer.Serialize(values);
        await _repo.InsertGraphJsonAsync(runId, Endpoint, json, ct);
        return values.Count;
    }
}

/// <summary>
/// <c>intuneDeviceDetail</c> → per-device detail plus <c>windowsProtectionState</c> (AV posture).
/// Must run after <c>intuneManagedDevices</c> in the same run.
/// </summary>
public sealed class IntuneDeviceDetailSync : IGraphEndpointSync
{
    private readonly IM365GraphClient _graph;
    private readonly IM365StagingRepository _repo;
    private readonly IM365TokenService _tokens;
    private readonly ILogger<IntuneDeviceDetailSync> _log;

    public IntuneDeviceDetailSync(IM365GraphClient graph, IM365StagingRepository repo, IM365TokenService tokens, ILogger<IntuneDeviceDetailSync> log)
    {
        _graph = graph;
        _repo = repo;
        _tokens = tokens;
        _log = log;
    }

    public string Endpoint => "intuneDeviceDetail";
    public string Resource => "M365";

    /// <summary>
    /// Cap on in-flight per-device Graph requests.
    /// </summary>
    private const int MaxConcurrency = 4;

    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        // Reads the list by the same runId, so a list stored in an earlier run never satisfies
        // this; a missing list throws before any device request is made.
        var listJson = await _repo.GetGraphJsonAsync(runId, "intuneManagedDevices", ct)
            ?? throw new InvalidOperationException("intuneDeviceDetail requires the 'intuneManagedDevices' endpoint to have landed earlier in this run.");

        // Entries with no id, or with a non-string id, are dropped silently and never counted as
        // skipped.
        var ids = new List<string>();
        using (var doc = JsonDocument.Parse(listJson))
            foreach (var d in doc.RootElement.EnumerateArray())
                if (d.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String)
                    ids.Add(idProp.GetString()!);

        // One slot per id, so results keep the list's order even though tasks finish out of order;
        // each task writes only its own index, so no lock is needed.
        var perDevice = new System.Text.Json.Nodes.JsonObject?[ids.Count];
        int skipped = 0;
        int wpsMissing = 0;
        // One token source is shared by all parallel tasks; each request asks it for a bearer
        // rather than passing accessToken directly.
        var bearer = new ConnectorTokenSource(_tokens, _repo, Resource, accessToken, _log);
        await Parallel.ForEachAsync(Enumerable.Range(0, ids.Count),
            new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrency, CancellationToken = ct },
            async (i, token) =>
            {
                try
                {
                    var deviceJson = await _graph.GetObjectAsync(
                        $"https://graph.microsoft.com/beta/deviceManagement/managedDevices/{ids[i]}",
                        await bearer.GetAsync(token), token, forBetaEndpoint: true);
                    // A null detail leaves the slot empty, so the device is dropped without being
                    // counted as skipped.
                    if (deviceJson is null) return;
                    // Re-parsed into a mutable JsonObject so the protection state can be attached
                    // as a property.
                    var device = System.Text.Json.Nodes.JsonNode.Parse(deviceJson.Value.GetRawText())!.AsObject();

                    // windowsProtectionState is a Windows-only Graph resource. Fetch it only for
                    // Windows, and treat a failed request on it as "AV posture unavailable, keep going."
                    if (string.Equals(device["operatingSystem"]?.GetValue<string?>(), "Windows", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any HttpRequestException here only increments wpsMissing; the device is
                        // still kept, just without windowsProtectionState.
                        try
                        {
                            var wpsJson = await _graph.GetObjectAsync(
                                $"https://graph.microsoft.com/beta/deviceManagement/managedDevices/{ids[i]}/windowsProtectionState",
                                await bearer.GetAsync(token), token, forBetaEndpoint: true);
                            if (wpsJson is not null)
                                device["windowsProtectionState"] = System.Text.Json.Nodes.JsonNode.Parse(wpsJson.Value.GetRawText())!;
                        }
                        catch (HttpRequestException) { Interlocked.Increment(ref wpsMissing); }
                    }
                    perDevice[i] = device;
                }
                catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // Only a 404 is swallowed; any other failure ends the whole ForEachAsync with
                    // an exception, and nothing is stored. For 10 ids where 2 return 404, 8
                    // devices are stored and the warning reads 2 of 10.
                    Interlocked.Increment(ref skipped);
                }
            });

        var all = new System.Text.Json.Nodes.JsonArray();
        foreach (var o in perDevice)
            if (o is not null) all.Add(o);

        if (skipped > 0)
            _log.LogWarning("intuneDeviceDetail: {Skipped} of {Total} device(s) returned 404 and were skipped.", skipped, ids.Count);
        if (wpsMissing > 0)
            _log.LogWarning("intuneDeviceDetail: windowsProtectionState unavailable for {Missing} Windows device(s) — AV posture lands null for them.", wpsMissing);

        // Returns the count actually stored, which can be lower than ids.Count.
        await _repo.InsertGraphJsonAsync(runId, Endpoint, all.ToJsonString(), ct);
        return all.Count;
    }
}
