/*
 * The connector imports behind ConnectorCsvController. The Microsoft 365 CSV import stages each
 * endpoint's export (zipped or not) as JSON under one import run, and the optional Visio and
 * Project files into their activity tables; the domain filter and the licence report build go
 * through M365StagingRepository. The Azure usage import loads a usage file per subscription and
 * billing period, processes it and runs the ConnectorAzure pipe. Pipes run their events (SQL
 * functions) in order and record each run; the run tracker keeps each import's progress in
 * memory.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Dapper;
using Npgsql;
using Persistence.Repository;

namespace Service.Services;

/// <summary>
/// Turns uploaded CSV or zipped CSV files into header-keyed rows and stages them for two imports.
/// The Microsoft 365 import keeps its current run id in a global property, created on the first
/// upload, and every status, filter and process call resolves that same id. Endpoint files go
/// through the staging repository under that id, while the Visio and Project files replace their
/// activity tables. The Azure import groups rows by subscription and billing period, replaces each
/// period, then runs the one active ConnectorAzure pipe. Pipes expand into a flat event plan and
/// run on one connection, recorded step by step, while ImportRunTracker keeps each run's progress
/// in memory.
/// </summary>
internal static class CsvFile
{
    /// <summary>
    /// The rows of a CSV file (or of the first .csv in a .zip) keyed by their header, each header
    /// in camel case: "User Principal Name" reads as userPrincipalName.
    /// </summary>
    public static async Task<List<Dictionary<string, string>>> ReadAsync(Stream file, string fileName, CancellationToken ct)
    {
        using var zip = fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? new ZipArchive(file, ZipArchiveMode.Read) : null;
        // Only the first entry whose name ends in .csv is read, in archive order, and any other
        // entries are ignored; a zip without one throws before anything is parsed.
        var csv = zip is null ? file
            : (zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException("The zip file holds no .csv file.")).Open();
        // Disposing this reader also disposes the stream under it, which is the caller's upload
        // stream when no zip is involved.
        using var reader = new StreamReader(csv, Encoding.UTF8);
        // The whole file is read into memory so that Parse can see fields that span lines inside
        // quotes.
        var records = Parse(await reader.ReadToEndAsync(ct));
        // An empty file gives no rows rather than an error; both callers then raise their own
        // message on a count of zero.
        if (records.Count == 0) return [];
        // Each header is split on runs of characters other than letters and digits. The first
        // piece gets a lower-case first letter, later pieces an upper-case one, and the rest of
        // each piece is kept as it is. "Billing Period Start Date" becomes billingPeriodStartDate,
        // and "SubscriptionId" becomes subscriptionId. A header made only of symbols becomes an
        // empty name.
        var names = records[0].Select(h => string.Concat(Regex.Split(h.Trim(), "[^A-Za-z0-9]+").Where(w => w.Length > 0)
            .Select((w, i) => (i == 0 ? char.ToLowerInvariant(w[0]) : char.ToUpperInvariant(w[0])) + w[1..]))).ToList();
        // The header row is skipped, and so are rows whose fields are all empty, such as a blank
        // line. Short rows are padded with "" and fields past the last header are dropped, so
        // every dictionary has the same keys. Columns with an empty name are left out. When two
        // headers give the same name, the leftmost column's value wins: "Date" and "date" both map
        // to date.
        return records.Skip(1).Where(r => r.Any(v => v.Length > 0))
            .Select(r => names.Select((n, i) => (n, v: i < r.Count ? r[i] : "")).Where(x => x.n.Length > 0)
                .GroupBy(x => x.n).ToDictionary(g => g.Key, g => g.First().v))
            .ToList();
    }

    /// <summary>
    /// A character-by-character state machine. A quote switches into quoted mode, a comma ends a
    /// field, and CR, LF or CRLF end a record. Inside quotes, commas and line breaks are kept and a
    /// doubled quote yields one quote. For example, a,"b""c" followed by CRLF gives one record [a,
    /// b"c]. A quote in the middle of an unquoted field also starts quoted mode, and text after a
    /// closing quote is appended to the same field.
    /// </summary>
    private static List<List<string>> Parse(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // A lone quote closes quoted mode, and a pair becomes one literal quote by
                // skipping the second character.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // A CRLF pair is consumed as one break, so Windows line ends do not produce an
                // extra empty record; a lone CR also ends a record.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                // A blank line produces a record holding one empty field, which ReadAsync filters
                // out.
                rows.Add(row); row = [];
            }
            else field.Append(c);
        }
        // Flushes a last record that has no line break after it. When the text ends with a break,
        // both field and row are empty, so no extra record is added. "a," at the end gives [a,
        // ""].
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }
}

/// <summary>
/// Every member that reads or changes staged data first resolves the run id held in the RunProperty
/// global property.
/// </summary>
public sealed class M365CsvImportService : IM365CsvImportService
{
    /// <summary>
    /// Holds the current import run id as text; an unset or unparsable value means there is no run
    /// yet.
    /// </summary>
    private const string RunProperty = "M365Csv-RunId";
    /// <summary>
    /// Holds the saved domain filter as JSON; an empty string is how ClearSavedDomainFilterAsync
    /// removes it.
    /// </summary>
    private const string SavedFilterProperty = "M365Csv-SavedDomainFilter";
    /// <summary>
    /// Holds the JSON list of domains most recently applied by ApplyDomainFilterAsync, whether or
    /// not it was saved.
    /// </summary>
    private const string AppliedProperty = "M365Csv-AppliedDomains";
    /// <summary>
    /// All four must be staged for HasM365Files. Uploads match these case-insensitively, and this
    /// spelling is the one stored.
    /// </summary>
    private static readonly string[] Endpoints = ["users", "licenseDetails", "activeUserDetail", "appUserDetail"];
    /// <summary>
    /// Maps each optional upload key to the activity table it replaces; these tables are not keyed
    /// by the run id.
    /// </summary>
    private static readonly (string Key, string Table)[] OptionalFiles = [("visio", "tmp_visio_activity"), ("project", "tmp_project_activity")];

    private readonly IM365StagingRepository _repo;
    private readonly PgConnectionFactory _pg;

    public M365CsvImportService(IM365StagingRepository repo, PgConnectionFactory pg)
    {
        _repo = repo;
        _pg = pg;
    }

    /// <summary>The import run the staged files belong to; a new one is made on the first upload.</summary>
    private async Task<Guid> RunIdAsync(bool create, CancellationToken ct)
    {
        // An existing parsable id is returned even when create is true. Without one and with
        // create false, the out variable is Guid.Empty, which callers treat as "no run".
        if (Guid.TryParse(await _repo.GetGlobalPropertyAsync(RunProperty, ct), out var runId) || !create) return runId;
        // Only StageCsvAsync passes create, so a run starts on the first successful parse of an
        // upload.
        runId = Guid.NewGuid();
        await _repo.SetGlobalPropertyAsync(RunProperty, runId.ToString(), ct);
        return runId;
    }

    public async Task<M365CsvStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        var runId = await RunIdAsync(false, ct);
        // With no run, the repository is not asked for endpoints and every endpoint shows as
        // unstaged.
        var staged = runId == Guid.Empty ? [] : await _repo.GetRunEndpointsAsync(runId, ct);
        var status = new M365CsvStatusDto { ImportRunId = runId == Guid.Empty ? null : runId.ToString() };
        foreach (var endpoint in Endpoints)
        {
            // Only successful stagings count, so a failed attempt leaves the endpoint unstaged. If
            // several successful rows exist, the first one the repository returns is used.
            var row = staged.FirstOrDefault(r => r.Endpoint == endpoint && r.Success == true);
            status.Endpoints.Add(new M365CsvEndpointDto
            {
                Endpoint = endpoint, Title = endpoint, FileMatch = "any", Required = true,
                Staged = row is not null, RowCount = row?.RowCount ?? 0, StagedUtc = row?.FinishedUtc?.ToString("u"),
            });
        }
        foreach (var (key, table) in OptionalFiles)
        {
            // The row count comes from the activity table itself, not from the run, and a null
            // count is read as zero.
            var rows = await _repo.GetOptionalActivityRowsAsync(table, ct) ?? 0;
            status.OptionalFiles.Add(new M365CsvOptionalFileDto { Key = key, SourceTable = table, Staged = rows > 0, RowCount = rows });
        }
        status.HasM365Files = status.Endpoints.All(e => e.Staged);
        // Processing is allowed with all four endpoints staged, or with just one optional file
        // staged, such as Visio alone.
        status.CanProcess = status.HasM365Files || status.OptionalFiles.Any(f => f.Staged);
        return status;
    }

    public async Task<M365CsvDomainsDto> GetDomainsAsync(CancellationToken ct = default)
    {
        var runId = await RunIdAsync(false, ct);
        // Guid.Empty is passed on when there is no run.
        var domains = new M365CsvDomainsDto { Domains = await _repo.GetStagedUserDomainsAsync(runId, ct) };
        domains.TotalUsers = domains.Domains.Sum(d => d.Count);
        domains.UsersStaged = domains.TotalUsers > 0;
        var saved = await _repo.GetGlobalPropertyAsync(SavedFilterProperty, ct);
        // Skipped when the property is unset or was cleared to "", so SavedFilter keeps its
        // default.
        if (!string.IsNullOrEmpty(saved)) domains.SavedFilter = JsonSerializer.Deserialize<SavedM365DomainFilterDto>(saved)!;
        var applied = await _repo.GetGlobalPropertyAsync(AppliedProperty, ct);
        if (!string.IsNullOrEmpty(applied)) domains.AppliedDomains = JsonSerializer.Deserialize<List<string>>(applied)!;
        return domains;
    }

    public async Task<bool> ClearSavedDomainFilterAsync(CancellationToken ct = default)
    {
        // Returns false when there is nothing to clear, so callers can tell a no-op apart;
        // clearing writes "" rather than removing the property.
        if (string.IsNullOrEmpty(await _repo.GetGlobalPropertyAsync(SavedFilterProperty, ct))) return false;
        await _repo.SetGlobalPropertyAsync(SavedFilterProperty, "", ct);
        return true;
    }

    public async Task<M365CsvUploadResultDto> StageCsvAsync(string endpoint, Stream file, string fileName, CancellationToken ct = default)
    {
        var name = Endpoints.FirstOrDefault(e => e.Equals(endpoint, StringComparison.OrdinalIgnoreCase));
        // With no match this is the default tuple, whose Key is null; the check below relies on
        // that.
        var optional = OptionalFiles.FirstOrDefault(o => o.Key.Equals(endpoint, StringComparison.OrdinalIgnoreCase));
        if (name is null && optional.Key is null)
            throw new InvalidOperationException($"'{endpoint}' is not a Microsoft 365 file: use {string.Join(", ", Endpoints.Concat(OptionalFiles.Select(o => o.Key)))}.");
        // The file is parsed before the run id is resolved, so an empty or broken file never
        // creates a run.
        var rows = await CsvFile.ReadAsync(file, fileName, ct);
        if (rows.Count == 0) throw new InvalidOperationException($"{fileName} holds no rows.");
        // Rows become a JSON array of objects keyed by the camel-case headers.
        var json = JsonSerializer.Serialize(rows);
        var runId = await RunIdAsync(true, ct);
        if (name is null)
        {
            await using var conn = _pg.Create();
            // Both statements run in one command: the table is emptied and then refilled. The user
            // comes from the userPrincipalName key, which is the "User Principal Name" header, and
            // rows without it get a null user.
            await conn.ExecuteAsync(new CommandDefinition($"""
DELETE FROM {optional.Table};
INSERT INTO {optional.Table} (userprincipalname, data) SELECT e->>'userPrincipalName', e FROM jsonb_array_elements(@json::jsonb) e
""", new { json }, cancellationToken: ct));
        }
        else
        {
            // If the insert throws, CompleteRunAsync is never reached and no successful staging is
            // recorded, so GetStatusAsync keeps this endpoint unstaged.
            await _repo.StartRunAsync(runId, name, ct, "csv");
            await _repo.InsertGraphJsonAsync(runId, name, json, ct);
            await _repo.CompleteRunAsync(runId, name, true, rows.Count, null, ct);
        }
        // Reports the canonical endpoint spelling or the optional key, not the caller's casing.
        return new M365CsvUploadResultDto { ImportRunId = runId.ToString(), Endpoint = name ?? optional.Key, RowCount = rows.Count };
    }

    public async Task<IReadOnlyList<M365DomainFilterOutcomeDto>> ApplyDomainFilterAsync(M365CsvProcessRequestDto? request, string user, CancellationToken ct = default)
    {
        // A null request or a null Domains list filters nothing and writes no properties; an empty
        // list is not null and is applied.
        if (request?.Domains is not { } domains) return [];
        var outcomes = await _repo.FilterStagedRunByDomainAsync(await RunIdAsync(false, ct), domains,
            o => o.Any(x => x.Endpoint == "users" && x.After == 0) ? "None of the staged users is in the chosen domains." : null, ct);
        // The optional activity tables are filtered by the same domains.
        foreach (var (_, table) in OptionalFiles) await _repo.FilterOptionalActivityByDomainAsync(table, domains, ct);
        // The applied list is written after filtering and on every call; the saved filter is
        // written only when SaveFilter is set.
        await _repo.SetGlobalPropertyAsync(AppliedProperty, JsonSerializer.Serialize(domains), ct);
        if (request.SaveFilter)
            await _repo.SetGlobalPropertyAsync(SavedFilterProperty, JsonSerializer.Serialize(
                new SavedM365DomainFilterDto { Domains = domains, SavedBy = user, SavedUtc = DateTime.UtcNow.ToString("u") }), ct);
        return outcomes;
    }

    public Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default) => _repo.GetProcessStepLabelsAsync(ct);

    public async Task<M365CsvProcessResultDto> ProcessAsync(CancellationToken ct = default, Action<string, int, int>? onProgress = null)
        => new() { SectionsProcessed = await _repo.ProcessRunAsync(await RunIdAsync(false, ct), ct, onProgress) };
}

/// <summary>
/// Loading and processing are separate calls; ProcessAsync works on whatever LoadAsync has already
/// stored.
/// </summary>
public sealed class AzureUsageImportService : IAzureUsageImportService
{
    private readonly IM365StagingRepository _repo;
    private readonly IPipeService _pipes;

    public AzureUsageImportService(IM365StagingRepository repo, IPipeService pipes)
    {
        _repo = repo;
        _pipes = pipes;
    }

    public async Task<AzureUsageImportResultDto> LoadAsync(Stream file, string fileName, CancellationToken ct = default)
    {
        var rows = await CsvFile.ReadAsync(file, fileName, ct);
        // All rows share the header's keys, so checking the first row checks the header.
        // SubscriptionId, Date and CostInBillingCurrency become exactly these keys, and nothing is
        // written when one is missing.
        if (rows.Count == 0 || !new[] { "subscriptionId", "date", "costInBillingCurrency" }.All(rows[0].ContainsKey))
            throw new InvalidOperationException("An Azure usage file needs the columns SubscriptionId, Date and CostInBillingCurrency.");
        var result = new AzureUsageImportResultDto();
        // Sorted by subscription and then period start, so periods are replaced in that order.
        var periods = new SortedDictionary<(string Subscription, DateTime Start), DataTable>();
        foreach (var row in rows)
        {
            // An empty value counts as missing, the same as an absent column.
            string? Text(string column) => row.TryGetValue(column, out var v) && v.Length > 0 ? v : null;
            // Uses invariant culture with exponents allowed but no thousands separators, so
            // "1,234.5" does not parse.
            double? Number(string column) => double.TryParse(Text(column), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
            // Any time of day is dropped, leaving the date alone.
            DateTime? Date(string column) => DateTime.TryParse(Text(column), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;
            // A row missing any of the three required values is counted as skipped rather than
            // failing the file.
            if (Text("subscriptionId") is not { } subscription || Date("date") is not { } date || Number("costInBillingCurrency") is not { } cost)
            {
                result.Skipped++;
                continue;
            }
            // Without a billing period start, the first day of the usage month is used: usage on
            // the 17th of a month falls in the period starting on the 1st.
            var start = Date("billingPeriodStartDate") ?? new DateTime(date.Year, date.Month, 1);
            // One table is kept per subscription and period.
            if (!periods.TryGetValue((subscription, start), out var table))
                periods[(subscription, start)] = table = UsageTable();
            // Values must be in UsageTable's column order. A missing quantity goes in as DBNull,
            // because a DataRow needs DBNull rather than a null double.
            table.Rows.Add(subscription, start, date, Text("meterCategory"), Text("meterName"), Text("resourceId"), Text("resourceGroup"),
                (object?)Number("quantity") ?? DBNull.Value, cost, Text("billingCurrency"));
        }
        // When every row was skipped, the call throws and no period is replaced.
        if (periods.Count == 0) throw new InvalidOperationException("No row of the Azure usage file could be read.");
        foreach (var ((subscription, start), table) in periods)
        {
            // Each period is replaced in its own call; if one throws, later periods are not
            // reached and no result is returned.
            await _repo.ReplaceDailyUsageMonthAsync(subscription, start, table, ct);
            result.Rows += table.Rows.Count;
            // Each label is the subscription id, then the period's year and month.
            result.Months.Add($"{subscription} {start:yyyy-MM}");
        }
        return result;
    }

    /// <summary>The azure_dailyusage columns that a usage file fills.</summary>
    private static DataTable UsageTable()
    {
        // Column names and order match the values added in LoadAsync.
        var table = new DataTable();
        foreach (var (column, type) in new[] { ("subscriptionid", typeof(string)), ("billingperiodstartdate", typeof(DateTime)), ("date", typeof(DateTime)),
                     ("metercategory", typeof(string)), ("metername", typeof(string)), ("resourceid", typeof(string)), ("resourcegroup", typeof(string)),
                     ("quantity", typeof(double)), ("costinbillingcurrency", typeof(double)), ("billingcurrency", typeof(string)) })
            table.Columns.Add(column, type);
        return table;
    }

    public async Task<AzureUsageProcessResultDto> ProcessAsync(Action<int>? onPipeRun, CancellationToken ct = default)
    {
        // The repository step runs first; if it throws, no pipe is run.
        await _repo.ProcessAzureDailyUsageAsync(ct);
        // Exactly one active ConnectorAzure pipe is required. With none or several, the result
        // stays empty and nothing is run, without raising an error.
        if ((await _pipes.ListPipesByTypeAsync("ConnectorAzure", ct)).Where(p => p.Active).ToList() is not [var pipe])
            return new AzureUsageProcessResultDto();
        // A null run means the pipe could not be found by its id.
        var run = await _pipes.RunPipeNowAsync(pipe.PipeId, "azure", ct);
        if (run is null) return new AzureUsageProcessResultDto();
        // Called after the whole pipe has finished, with the id of the recorded run.
        onPipeRun?.Invoke(run.PipeRunId);
        // The pipe stops at its first failure, so at most one step has failed and it is the last
        // step.
        var failed = run.Steps.FirstOrDefault(s => !s.Success);
        return new AzureUsageProcessResultDto
        {
            PipeStatus = run.Status, PipeName = pipe.Name,
            FailedStep = failed is null ? null : $"step {failed.Position} ({failed.TargetLabel}): {failed.Error}",
        };
    }
}

public sealed class PipeService : IPipeService
{
    /// <summary>
    /// The aliases match the PipeTriggerDto properties so that Dapper maps the columns by name.
    /// </summary>
    private const string PipeColumns = """pipeid AS "PipeId", name AS "Name", pipetype AS "PipeType", sourcetable AS "SourceTable", active AS "Active" """;
    private readonly PgConnectionFactory _pg;
    private readonly ICollectionService _events;

    public PipeService(PgConnectionFactory pg, ICollectionService events)
    {
        _pg = pg;
        _events = events;
    }

    public async Task<IReadOnlyList<PipeTriggerDto>> ListPipesByTypeAsync(string pipeType, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The type is matched case-insensitively, and results come in pipe id order.
        return (await conn.QueryAsync<PipeTriggerDto>(new CommandDefinition(
            $"SELECT {PipeColumns} FROM a_pipe WHERE lower(pipetype) = lower(@pipeType) ORDER BY pipeid", new { pipeType }, cancellationToken: ct))).AsList();
    }

    public async Task<PipeTriggerDto?> GetTriggerPipeAsync(string sourceTable, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // An active pipe comes first and then the lowest id, so an inactive pipe is returned only
        // when no active one has this source table; null when none does.
        return await conn.QueryFirstOrDefaultAsync<PipeTriggerDto>(new CommandDefinition(
            $"SELECT {PipeColumns} FROM a_pipe WHERE lower(sourcetable) = lower(@sourceTable) ORDER BY active DESC, pipeid", new { sourceTable }, cancellationToken: ct));
    }

    public async Task<PipeDto?> GetAsync(int pipeId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The name is read first; steps are loaded only when the pipe exists, ordered by position.
        var pipe = await conn.QueryFirstOrDefaultAsync<PipeDto>(new CommandDefinition(
            """SELECT pipeid AS "PipeId", name AS "Name" FROM a_pipe WHERE pipeid = @pipeId""", new { pipeId }, cancellationToken: ct));
        if (pipe is not null)
            pipe.Steps = (await conn.QueryAsync<PipeStepDto>(new CommandDefinition(
                """SELECT position AS "Position", targettype AS "TargetType", targetid AS "TargetId" FROM a_pipestep WHERE pipeid = @pipeId ORDER BY position""",
                new { pipeId }, cancellationToken: ct))).AsList();
        return pipe;
    }

    /// <summary>
    /// Runs the pipe's events in step order (a collection step runs each of its events); the first
    /// event that fails stops the run as "failed". Each event reports its step's position.
    /// </summary>
    public async Task<PipeRunDto?> RunPipeNowAsync(int pipeId, string triggeredBy, CancellationToken ct = default,
        Action<int>? onEventStart = null, Action<PipeRunStepDto>? onEventFinish = null)
    {
        var pipe = await GetAsync(pipeId, ct);
        // An unknown pipe returns null before any a_piperun row is written.
        if (pipe is null) return null;
        var plan = await _events.GetChainEventPlanAsync(
            pipe.Steps.Select(s => (char.ToUpperInvariant((s.TargetType ?? "E").FirstOrDefault('E')), s.TargetId)).ToList(), ct);
        // One connection carries the whole run without a transaction, so each step row is stored
        // by its own statement even when a later event fails.
        await using var conn = _pg.Create();
        // The run row is inserted first to get its id. The status starts as completed and changes
        // only on a failure.
        var run = new PipeRunDto
        {
            Status = "completed",
            PipeRunId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "INSERT INTO a_piperun (pipeid, triggeredby) VALUES (@pipeId, @triggeredBy) RETURNING piperunid", new { pipeId, triggeredBy }, cancellationToken: ct)),
        };
        // The plan is flat: several events from one collection share the same step position.
        foreach (var (_, eventId, position, label) in plan)
        {
            // Receives the pipe step position, not the index in the plan, so a collection step
            // reports its position once for each of its events.
            onEventStart?.Invoke(position);
            var step = new PipeRunStepDto { Position = position, TargetLabel = label, Success = true };
            try
            {
                var sql = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT format('SELECT %I()', functionname) FROM a_event WHERE eventid = @eventId", new { eventId }, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(sql!, cancellationToken: ct));
            }
            catch (PostgresException ex)
            {
                step.Success = false;
                step.Error = $"{ex.SqlState}: {ex.MessageText}";
            }
            // A row is written for each event that ran, the failing one included.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO a_piperunstep (piperunid, position, eventid, label, success, error) VALUES (@PipeRunId, @position, @eventId, @label, @Success, @Error)",
                new { run.PipeRunId, position, eventId, label, step.Success, step.Error }, cancellationToken: ct));
            run.Steps.Add(step);
            onEventFinish?.Invoke(step);
            // The first failure ends the run, so later events neither run nor get rows.
            if (!step.Success)
            {
                run.Status = "failed";
                break;
            }
        }
        // Stores the final status together with the finish time in UTC.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE a_piperun SET finishedutc = (now() at time zone 'utc'), status = @Status WHERE piperunid = @PipeRunId",
            new { run.Status, run.PipeRunId }, cancellationToken: ct));
        return run;
    }
}

public sealed class CollectionService : ICollectionService
{
    private readonly PgConnectionFactory _pg;

    public CollectionService(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// Each chain entry's events with the entry's 1-based position: an event ('E') stands for
    /// itself, a collection ('C') for its events in their order.
    /// </summary>
    public async Task<IReadOnlyList<(char TargetType, int TargetId, int Position, string Label)>> GetChainEventPlanAsync(
        IReadOnlyList<(char TargetType, int TargetId)> chain, CancellationToken ct = default)
    {
        // Each entry is the type, event id, chain position and event name; the type is always 'E'
        // because collections are expanded.
        var plan = new List<(char TargetType, int TargetId, int Position, string Label)>();
        await using var conn = _pg.Create();
        for (var i = 0; i < chain.Count; i++)
        {
            // A 'C' entry loads its collection's events in item position order; any other type is
            // looked up as a single event. A missing event or an empty collection adds nothing,
            // but the position count still moves on: for the chain E5, C2 (holding two events),
            // E7, the positions are 1, 2, 2, 3.
            var events = await conn.QueryAsync<(int EventId, string Name)>(new CommandDefinition(chain[i].TargetType == 'C'
                    ? "SELECT e.eventid, e.name FROM a_eventcollectionitem c JOIN a_event e ON e.eventid = c.eventid WHERE c.collectionid = @id ORDER BY c.position"
                    : "SELECT eventid, name FROM a_event WHERE eventid = @id",
                new { id = chain[i].TargetId }, cancellationToken: ct));
            // The two columns fill the tuple by position, eventid first and then name.
            plan.AddRange(events.Select(e => ('E', e.EventId, i + 1, e.Name)));
        }
        return plan;
    }
}

/// <summary>The import runs of this process, kept in memory (one instance for the whole app).</summary>
public sealed class ImportRunTracker : IImportRunTracker
{
    /// <summary>
    /// Runs are keyed by run id; nothing here removes an entry once it is added.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImportRunDto> _runs = new();

    /// <summary>
    /// An unknown id gives null.
    /// </summary>
    public ImportRunDto? Get(string runId) => _runs.GetValueOrDefault(runId);

    public string BeginStaging(string? clientRunId, string source)
    {
        // A client id is used as given, so reusing one replaces that run's record. A generated id
        // is 32 hex digits without hyphens.
        var runId = string.IsNullOrWhiteSpace(clientRunId) ? Guid.NewGuid().ToString("N") : clientRunId;
        _runs[runId] = new ImportRunDto { Source = source };
        return runId;
    }

    private void Update(string runId, Action<ImportRunDto> change)
    {
        // Updates to an unknown run id are ignored without an error.
        if (!_runs.TryGetValue(runId, out var run)) return;
        // The run object is the lock, so concurrent updates to one run take turns. Get reads
        // without taking the lock.
        lock (run) change(run);
    }

    public void ReportStagingProgress(string runId, string label, int? current = null, int? total = null)
        => Update(runId, r => (r.Label, r.Current, r.Total) = (label, current, total));

    public void BeginChainSteps(string runId, IReadOnlyList<(char Type, int Position, string Label)> steps)
        => Update(runId, r => { r.Status = "running"; r.Steps = steps.Select(s => new ImportRunStepDto(s.Type, s.Position, s.Label)).ToList(); });

    public void StartStep(string runId, int index)
        => Update(runId, r => { if (r.Steps.ElementAtOrDefault(index) is { } s) s.Status = "running"; });

    public void FinishStep(string runId, int index, bool success, string? error = null)
        => Update(runId, r => { if (r.Steps.ElementAtOrDefault(index) is { } s) (s.Status, s.Error) = (success ? "done" : "failed", error); });

    public void AttachPipeRun(string runId, int pipeRunId) => Update(runId, r => r.PipeRunId = pipeRunId);

    public void Complete(string runId, FileIngestResultDto result) => Update(runId, r => (r.Status, r.Result) = ("completed", result));

    public void Fail(string runId, string message) => Update(runId, r => (r.Status, r.Error) = ("failed", message));
}
