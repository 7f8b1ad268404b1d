/*
 * Reads the device list staged earlier in the same run, asks Microsoft Graph for each device's
 * detected applications with at most four requests open at once, and stores two JSON arrays. The
 * first is a catalogue that gives each distinct application id one number. The second has a row
 * per device that lists those numbers. The parallel workers share the catalogue, the per-device
 * array and the failure counters, guarded by locks and Interlocked. After ten failures in a row
 * the run stops early, keeps whatever was read, and sets Note when devices were left unread.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>
/// Build the catalogue of applications on the estate, and who has what.
///
/// This walks the full device list and reads each device's detected applications,
/// keeping every name and version once and, per device, which of them it has. Each
/// device's application list is its own request, so a large tenant takes a while —
/// the progress reported along the way is what keeps the import from looking
/// abandoned while it does.
/// </summary>
public sealed class IntuneAppDevicesSync : IGraphEndpointSync
{
    /// <summary>The estate's names and versions, stored once however many devices have each.</summary>
    public const string CatalogueEndpoint = "intuneDetectedApps";

    private readonly IM365GraphClient _graph;
    private readonly IM365StagingRepository _repo;
    private readonly IM365TokenService _tokens;
    private readonly ILogger<IntuneAppDevicesSync> _log;

    // Requests in flight at once.
    private const int MaxParallelRequests = 4;

    /// <summary>
    /// When this many requests fail in a row the run stops rather than carrying on to find out.
    /// </summary>
    internal const int StopAfterConsecutiveFailures = 10;

    public IntuneAppDevicesSync(
        IM365GraphClient graph,
        IM365StagingRepository repo,
        IM365TokenService tokens,
        ILogger<IntuneAppDevicesSync> log)
    {
        _graph = graph;
        _repo = repo;
        _tokens = tokens;
        _log = log;
    }

    /// <summary>The endpoint this stage's own progress and device lists are stored under.</summary>
    public string Endpoint => "intuneAppDevices";

    /// <summary>The credential needed.</summary>
    public string Resource => "M365";

    /// <summary>
    /// What happened, where it is worth telling someone: a result kept but partial.
    /// Null when there is nothing to say.
    /// </summary>
    public string? Note { get; private set; }

    /// <summary>
    /// Returns the number of device-to-application entries written, not the number of distinct
    /// applications: two devices with the same three apps give 6. Throws when the staged device
    /// list is missing, or when a failure happened and nothing was read apart from devices that had
    /// left Intune.
    /// </summary>
    public async Task<int> SyncAsync(Guid runId, string? accessToken, CancellationToken ct = default)
    {
        // Cleared first so that a Note from an earlier call on this instance does not carry over.
        Note = null;
        // The device list comes from what an earlier stage stored under intuneManagedDevices for
        // the same runId, so that stage has to run first.
        var json = await _repo.GetGraphJsonAsync(runId, "intuneManagedDevices", ct);
        if (json == null) throw new InvalidOperationException("The device list could not be read, so the applications on each device could not be either.");

        var devices = new List<(string Id, string Name)>();
        using (var doc = JsonDocument.Parse(json))
        {
            // The root has to be a JSON array; EnumerateArray throws on anything else.
            foreach (var d in doc.RootElement.EnumerateArray())
            {
                var id = Text(d, "id");
                var name = Text(d, "deviceName");
                // Devices with no id or a blank name are dropped here, so they are never requested
                // and are not counted in any total.
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrWhiteSpace(name)) devices.Add((id!, name!));
            }
        }

        var token = new ConnectorTokenSource(_tokens, _repo, Resource, accessToken, _log);
        // Keyed by Graph's application id with ordinal comparison, so ids that differ only in case
        // are separate entries.
        var catalogue = new Dictionary<string, CatalogueApp>(StringComparer.Ordinal);
        // Slot i belongs to devices[i], and each worker writes only its own slot.
        var perDevice = new int[devices.Count][]; // null = unread; a device with none stays empty
        // gone counts 404 answers, done counts finished devices for progress, and failedInARow
        // counts failures since the last success; all three change only through Interlocked.
        int gone = 0, done = 0, failedInARow = 0;
        Exception? firstFailure = null;

        // Cancelled by the caller, or by too many failures in a row.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With 250 devices every is 2, so progress is written at 0, 2, 4 and so on up to 250;
        // below 200 devices every is 1 and each device reports.
        var every = Math.Max(1, devices.Count / 100); // about a hundred times a run

        // Writes only at multiples of every or at the final count; a failed write is logged and
        // swallowed so that progress never aborts the import. It uses the caller's ct, not the
        // stop token.
        async Task Heartbeat(int current)
        {
            if (current != devices.Count && current % every != 0) return;
            try
            {
                await _repo.UpdateProgressAsync(runId, Endpoint, current, devices.Count, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "intuneAppDevices: progress update failed (non-fatal).");
            }
        }

        // Writes 0 of total up front because 0 is a multiple of every; with no devices this is
        // also the final 0 of 0.
        await Heartbeat(0);
        try
        {
            // Once stop is cancelled, no further devices are started and workerCt is cancelled for
            // requests already in flight.
            await Parallel.ForEachAsync(
                Enumerable.Range(0, devices.Count),
                new ParallelOptions { MaxDegreeOfParallelism = MaxParallelRequests, CancellationToken = stop.Token },
                async (i, workerCt) =>
                {
                    try
                    {
                        var apps = new List<int>();
                        foreach (var a in await _graph.GetAllItemsByResourceAsync(
                                     token,
                                     $"deviceManagement/managedDevices/{devices[i].Id}/detectedApps",
                                     cancellationToken: workerCt))
                        {
                            var id = Text(a, "id");
                            // Entries without a string id are skipped, so they reach neither the
                            // catalogue nor the device's list.
                            if (string.IsNullOrEmpty(id)) continue;
                            // The lock makes the lookup, the Count-based numbering and the insert
                            // a single step across workers; without it, two workers could give the
                            // same number to different applications.
                            lock (catalogue)
                            {
                                // Numbers start at 1 and follow the order of first sighting: the
                                // first application seen anywhere gets 1 and the next new one gets
                                // 2. A later device with a known id reuses its number, and the
                                // name, version and publisher from that first sighting are kept.
                                if (!catalogue.TryGetValue(id, out var c))
                                    catalogue[id] = c = new(catalogue.Count + 1, id, Text(a, "displayName"), Text(a, "version"), Text(a, "publisher"));
                                apps.Add(c.N);
                            }
                        }
                        // The list came back whole, so the device is known; null is reserved for unread.
                        perDevice[i] = apps.ToArray();
                        // A success ends the run of failures: ten in a row, not ten in all.
                        Interlocked.Exchange(ref failedInARow, 0);
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        // One device that will not answer leaves only that device short; a run of them means it will not answer at all.
                        if (ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound })
                        {
                            // One that has since left Intune.
                            Interlocked.Increment(ref gone);
                            // A device that has left Intune counts as read with no applications,
                            // which keeps it out of the missing count.
                            lock (perDevice) perDevice[i] ??= Array.Empty<int>();
                            Interlocked.Exchange(ref failedInARow, 0);
                        }
                        else
                        {
                            // Keeps the failure that got here first as the reason reported later,
                            // either thrown or put into Note.
                            firstFailure ??= ex;
                            // The tenth failure since the last success cancels stop; nine failures,
                            // then a success, then nine more does not stop the run.
                            if (Interlocked.Increment(ref failedInARow) >= StopAfterConsecutiveFailures) stop.Cancel();
                        }
                    }
                    // Failed devices and those that left Intune also reach this point; the same
                    // every test as in Heartbeat decides which counts get written.
                    if (Interlocked.Increment(ref done) is var n && (n == devices.Count || n % every == 0)) await Heartbeat(n);
                });
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { } // the run gave up on this source — and the cause is below, in firstFailure

        // Read means a non-null slot, and that includes 404 devices, which were given an empty
        // list.
        var read = perDevice.Count(p => p != null);
        // Example: with 50 devices, 2 of them 404 and the rest failing, read is 2 and gone is 2,
        // so the first failure is thrown and nothing is stored; one real read is enough to keep
        // the partial result.
        if (firstFailure != null && (read - gone <= 0))
            throw firstFailure; // Nothing was read beyond devices that had left Intune, so the run fails with the reason.
        // Slots still null belong to devices that failed or were never started after stop was
        // cancelled.
        var missing = devices.Count - read;
        if (missing > 0)
        {
            // Kept, and not passed off as the whole.
            Note = $"{missing:N0} of {devices.Count:N0} devices could not be read. {(firstFailure == null ? "" : M365ErrorTranslator.Translate(firstFailure))}";
            _log.LogWarning(firstFailure, "intuneAppDevices: {Unread} of {Total} device(s) not read; the rest were kept.", missing, devices.Count);
        }
        if (gone > 0) _log.LogInformation("intuneAppDevices: {Gone} of {Total} device(s) had left Intune (404).", gone, devices.Count);

        // Both arrays are stored even when some devices are missing; device rows hold catalogue
        // numbers rather than application ids, so they only make sense together with this
        // catalogue.
        await _repo.InsertGraphJsonAsync(runId, CatalogueEndpoint, WriteCatalogue(catalogue.Values), ct);
        await _repo.InsertGraphJsonAsync(runId, Endpoint, WriteDevices(devices, perDevice), ct);
        // Unread devices add zero.
        return perDevice.Sum(p => p?.Length ?? 0);
    }

    // ── Encoding ─────────────────────────────────────────────────────────────────
    // Written straight from a Utf8JsonWriter, row by row, with every key on every row.

    private sealed record CatalogueApp(int N, string Id, string? DisplayName, string? Version, string? Publisher);

    /// <summary>
    /// Writes one object per catalogue entry in dictionary enumeration order, each with n, id,
    /// displayName, version and publisher; a missing string is written as JSON null.
    /// </summary>
    private static string WriteCatalogue(IEnumerable<CatalogueApp> apps) => Write(w =>
    {
        foreach (var a in apps)
        {
            w.WriteStartObject();
            w.WriteNumber("n", a.N);
            w.WriteString("id", a.Id);
            w.WriteString("displayName", Clean(a.DisplayName));
            w.WriteString("version", Clean(a.Version));
            w.WriteString("publisher", Clean(a.Publisher));
            w.WriteEndObject();
        }
    });

    /// <summary>
    /// Row i pairs devices[i] with perDevice[i]. apps is an array of catalogue numbers: empty for a
    /// device with none, JSON null for a device never read.
    /// </summary>
    private static string WriteDevices(List<(string Id, string Name)> devices, int[][] perDevice) => Write(w =>
    {
        for (int i = 0; i < devices.Count; i++)
        {
            w.WriteStartObject();
            w.WriteString("deviceId", devices[i].Id);
            w.WriteString("deviceName", Clean(devices[i].Name));
            var apps = perDevice[i];
            if (apps != null)
            {
                w.WriteStartArray("apps");
                foreach (var n in apps) w.WriteNumberValue(n);
                w.WriteEndArray();
            }
            else w.WriteNull("apps");
            w.WriteEndObject();
        }
    });

    private static string Write(Action<Utf8JsonWriter> rows)
    {
        using var ms = new MemoryStream();
        // The writer is disposed, which flushes it, before the stream is read; reading inside this
        // block could miss bytes still buffered in the writer.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartArray();
            rows(w);
            w.WriteEndArray();
        }
        // GetBuffer returns the whole underlying array, which can be longer than the data, so only
        // the first Length bytes are decoded.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>
    /// Removes U+0000 characters; null passes through as null.
    /// </summary>
    private static string? Clean(string? s) => s?.Replace("\0", "");

    /// <summary>The named string property, or null where it is missing or not a string.</summary>
    private static string? Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
