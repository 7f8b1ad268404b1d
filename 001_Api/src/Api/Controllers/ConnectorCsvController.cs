/*
 * Stages admin uploads and runs the long import work in background tasks, reporting progress to
 * the run tracker. For Microsoft 365, CsvUpload stages one endpoint file at a time. CsvProcess
 * checks the staging status, applies the domain filter, and resolves the Connector pipe and any
 * Visio or Project load pipes with their event plans. It registers a progress chain and returns
 * 202 while a background task runs the build, then the Connector pipe, then the optional loads.
 * The Azure route loads its file inside the request and processes it in the background, guarded by
 * a static flag. Each background task creates its own scope and posts its outcome alert through a
 * fresh scope.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using API.Extensions;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace API.Controllers;

/// <summary>
/// The Microsoft 365 CSV route: a directory export is POSTed in its original file format and staged per
/// endpoint; <see cref="CsvProcess"/> then builds the licence report. The optional Visio and Project files
/// are loaded by their own trigger pipes (<see cref="IPipeService.GetTriggerPipeAsync"/>).
///
/// <see cref="CsvProcess"/> and <see cref="AzureUsageUpload"/> return 202 once the work is dispatched to
/// the background; the client tracks the run by its run id (<see cref="IImportRunTracker"/>).
/// </summary>
[ApiController]
[Route("Connector")]
[Authorize(Policy = "RequireAdmin")]
public sealed class ConnectorCsvController : ControllerBase
{
    private readonly IM365CsvImportService _csv;
    private readonly IAzureUsageImportService _azure;
    /// <summary>
    /// Lets the background tasks create their own scopes for the services they resolve.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly IPipeService _pipes;   // request-scoped — do not capture in closures
    private readonly ICollectionService _events;   // request-scoped — do not capture in closures
    /// <summary>
    /// Unlike _pipes and _events, the tracker is referenced directly inside both background
    /// closures, so progress, completion and failure go through this instance.
    /// </summary>
    private readonly IImportRunTracker _tracker;

    public ConnectorCsvController(IM365CsvImportService csv, IAzureUsageImportService azure,
        IServiceScopeFactory scopes, IPipeService pipes, ICollectionService events,
        IImportRunTracker tracker, ILogger<ConnectorCsvController> log)
    {
        _csv = csv;
        _azure = azure;
        _scopes = scopes;
        _pipes = pipes;
        _events = events;
        _tracker = tracker;
        _log = log;
    }

    private readonly ILogger<ConnectorCsvController> _log;

    /// <summary>
    /// An optional Visio or Project file: its load pipe (the active trigger pipe whose source is that
    /// table, see <see cref="IPipeService.GetTriggerPipeAsync"/>) and that pipe's event plan.
    /// </summary>
    private sealed record OptionalLoad(string Label, string SourceTable, int? PipeId, string PipeName,
        IReadOnlyList<(char TargetType, int TargetId, int Position, string Label)> Plan);

    /// <summary>
    /// CsvProcess relies on this status's CanProcess, HasM365Files and OptionalFiles.
    /// </summary>
    [HttpGet("csv/status")]
    public async Task<ActionResult<M365CsvStatusDto>> CsvStatus(CancellationToken ct = default)
        => Ok(await _csv.GetStatusAsync(ct));

    [HttpGet("csv/domains")]
    public async Task<ActionResult<M365CsvDomainsDto>> CsvDomains(CancellationToken ct = default)
        => Ok(await _csv.GetDomainsAsync(ct));

    /// <summary>A tracked run's state by the run id that a 202 handed out; 404 for one not held.</summary>
    [HttpGet("runs/{runId}")]
    public ActionResult<ImportRunDto> Run(string runId)
        => _tracker.Get(runId) is { } run ? Ok(run) : NotFound(new { error = $"There is no import run {runId}." });

    [HttpDelete("csv/domains/saved")]
    public async Task<IActionResult> ClearSavedDomains(CancellationToken ct = default)
    {
        var cleared = await _csv.ClearSavedDomainFilterAsync(ct);
        // Logs only when the service reports that a filter was removed; the response echoes the
        // flag either way.
        if (cleared) _log.LogInformation("M365 CSV saved domain filter removed by {User}.", User?.Identity?.Name ?? "(unknown)");
        return Ok(new
        {
            cleared
        });
    }

    /// <summary>Stages one endpoint's CSV from the uploaded file.</summary>
    [HttpPost("csv/{endpoint}")]
    [RequestSizeLimit(1_073_741_824)]
    [RequestFormLimits(MultipartBodyLengthLimit = 1_073_741_824)]
    public async Task<IActionResult> CsvUpload(string endpoint, IFormFile file, CancellationToken ct = default)
    {
        // A missing form field binds as null, and an empty file is refused before any stream is
        // opened or anything is staged.
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "file form field required." });

        try
        {
            // The stream is disposed once staging returns, whether it succeeds or throws.
            await using var stream = file.OpenReadStream();
            var result = await _csv.StageCsvAsync(endpoint, stream, file.FileName, ct);
            _log.LogInformation("M365 CSV {Endpoint} uploaded by {User}.", endpoint, User?.Identity?.Name ?? "(unknown)");
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException from staging becomes a 400 with its message; other
            // exceptions propagate out of the action.
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Builds the report once the four M365 files are staged, OR — when only the optional Visio / Project
    /// files are staged — just runs their load pipes. Verifies the staging, then dispatches the work and
    /// returns 202 with the run id.
    ///
    /// The body is optional. A non-null <see cref="M365CsvProcessRequestDto.Domains"/> list is the domain
    /// filter applied before the build.
    /// </summary>
    [HttpPost("csv/process")]
    public async Task<IActionResult> CsvProcess(
        [FromQuery] string? clientRunId = null,
        [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] M365CsvProcessRequestDto? request = null,
        CancellationToken ct = default)
    {
        // Staging is checked first, so nothing is tracked or dispatched for a run that cannot
        // start.
        var status = await _csv.GetStatusAsync(ct);
        if (!status.CanProcess)
            return BadRequest(new { error = "Upload the four Microsoft 365 files, or a Visio or Project file on its own, first." });
        // The limits apply only when a Domains list is present; a null entry counts as length
        // zero. For example, 5,001 domains, or one 256-character domain, is refused with this 400.
        if (request is { Domains: { } ds } && (ds.Count > 5000 || ds.Any(d => (d ?? "").Length > 255)))
            return BadRequest(new { error = "Choose at most 5,000 domains of up to 255 characters each." });

        // CanProcess is true but the four files are not all staged, so only the staged Visio or
        // Project files are loaded: no filter, build or Connector pipe.
        var optionalOnly = !status.HasM365Files;
        var filterNote = "";
        if (!optionalOnly)
        {
            IReadOnlyList<M365DomainFilterOutcomeDto> outcomes;
            try
            {
                // A filter rejection returns 400 before BeginStaging, so no run id exists for a
                // refused request.
                outcomes = await _csv.ApplyDomainFilterAsync(request, User?.Identity?.Name ?? "(unknown)", ct);
            }
            catch (InvalidOperationException inv)
            {
                return BadRequest(new { error = inv.Message });
            }
            // The note is built only when the filter reports a users outcome. For example, 3
            // domains with After 120 and Before 1500 give " Only the users of the 3 chosen
            // domain(s) were loaded: 120 of 1,500."
            var users = outcomes.FirstOrDefault(o => o.Endpoint == "users");
            if (users is not null)
                filterNote = $" Only the users of the {request!.Domains!.Count} chosen domain(s) were loaded: {users.After:N0} of {users.Before:N0}.";
        }

        // The Connector pipe runs after the build; exactly one active pipe of that type is expected.
        PipeTriggerDto? pipe = null;
        IReadOnlyList<(char TargetType, int TargetId, int Position, string Label)> plan = Array.Empty<(char TargetType, int TargetId, int Position, string Label)>();
        if (!optionalOnly)
        {
            // The pipe is used only for exactly one candidate that is also active. Two pipes, or a
            // single inactive one, leave pipe null and the plan empty, and the background task
            // then reports the missing Connector pipe.
            var connectorPipes = await _pipes.ListPipesByTypeAsync("Connector", ct);
            pipe = connectorPipes.Count == 1 && connectorPipes[0].Active ? connectorPipes[0] : null;
            if (pipe is null)
                _log.LogWarning("M365 CSV report: Connector pipe not run ({Count} candidate(s); exactly one active expected). Exposures not refreshed.",
                    connectorPipes.Count);
            else
                plan = await EventPlanAsync(pipe.PipeId, ct);
        }

        // Optional files: each staged file's load pipe and its event plan, chained after the Connector plan.
        var optional = new List<OptionalLoad>();
        // Only staged files are added. A file whose trigger pipe is missing or inactive is still
        // added, with a null PipeId and an empty plan, so the background loop can report why it
        // was not loaded. Any key other than "visio" is labelled Project.
        foreach (var f in status.OptionalFiles.Where(static f => f.Staged))
        {
            var loadPipe = await _pipes.GetTriggerPipeAsync(f.SourceTable, ct);
            var trigger = loadPipe is { Active: true } ? loadPipe : null;
            optional.Add(new OptionalLoad(
                string.Equals(f.Key, "visio", StringComparison.OrdinalIgnoreCase) ? "Visio" : "Project",
                f.SourceTable,
                trigger?.PipeId,
                trigger?.Name ?? "",
                trigger is null ? [] : await EventPlanAsync(trigger.PipeId, ct)));
        }

        // Event steps follow the Connector plan first and then each optional plan in list order.
        // Background chain indices are offsets into this order, so it must match the order the
        // pipes run in.
        var eventSteps = plan.Concat(optional.SelectMany(o => o.Plan))
            .Select(p => ('E', p.Position, p.Label))
            .ToList();
        // The build's sections become the first steps of the progress chain, followed by the pipe events.
        IReadOnlyList<string> sections = Array.Empty<string>();
        if (!optionalOnly)
        {
            // If the labels cannot be read, sections stays empty and the build reports generic
            // staging progress instead of chain steps.
            try { sections = await _csv.GetProcessStepLabelsAsync(ct); }
            catch (Exception ex) { _log.LogWarning(ex, "M365 CSV report: could not read the report build's section labels; showing the build as one phase."); }
        }

        // Starts tracking before the (long) build and dispatches it to the background, so the client
        // does not hold a request open for the build. The lookups above come first, so one that fails
        // or is cancelled leaves no run in staging.
        var runId = _tracker.BeginStaging(clientRunId, "Microsoft 365");
        // The first progress label depends on which path runs; the chain steps are registered
        // below.
        _tracker.ReportStagingProgress(runId, optionalOnly ? "Starting the Visio and Project load" : "Building the licence report from the staged CSVs");

        // Event steps are indexed after the build sections. For example, 4 sections and a 3-event
        // Connector plan put the Connector events at chain indices 4 to 6, and the first optional
        // plan starts at 7.
        var pipeStepOffset = sections.Count;
        // With sections, the chain of section steps plus events is registered now. For an
        // optional-only run, only events are registered. For a full build without sections,
        // registration waits until the build ends, where the zero offset still lines up.
        if (sections.Count > 0)
            _tracker.BeginChainSteps(runId,
                sections.Select((label, i) => ('S', i + 1, label))
                    .Concat(eventSteps).ToList());
        else if (optionalOnly)
            _tracker.BeginChainSteps(runId, eventSteps);
        // The request's user and the Connector pipe's id and name are copied into locals here so
        // the background closure uses these values.
        var user = User?.Identity?.Name ?? "(unknown)";
        var alertUser = User.GetAuthUserId();
        var pipeId = pipe?.PipeId;
        var pipeName = pipe?.Name;

        // The task is not awaited, and CancellationToken.None is used here and for every call
        // inside. The task has its own catch for failures after dispatch.
        _ = Task.Run(async () =>
        {
            // Alert failures are logged and swallowed, so they never change a run already marked
            // complete or failed.
            async Task Alert(string title, string message)
            {
                // The request scope is gone by the time the outcome lands; resolve at the moment of the alert.
                try
                {
                    using var alertScope = _scopes.CreateScope();
                    await alertScope.ServiceProvider.GetRequiredService<IFileIngestionRepository>()
                        .PostAlertAsync(alertUser, title, message, CancellationToken.None);
                }
                catch (Exception ex) { _log.LogError(ex, "M365 CSV report run {RunId}: could not post the outcome alert.", runId); }
            }

            // Runs one pipe, mapping each in-flight event onto its step of the progress chain and back when it closes.
            async Task<PipeRunDto?> RunPipeAsync(IPipeService pipesScoped, int id,
                IReadOnlyList<(char TargetType, int TargetId, int Position, string Label)> pipePlan, int startIndex)
            {
                // Maps each plan Position to a queue of chain indices, so repeated positions open
                // successive steps. For example, positions [1, 2, 2] with startIndex 4 give {1:
                // [4], 2: [5, 6]}; the first start callback for 2 opens step 5 and the next opens
                // step 6.
                Dictionary<int, Queue<int>> stepQueues = [];
                for (var i = 0; i < pipePlan.Count; i++)
                {
                    if (!stepQueues.TryGetValue(pipePlan[i].Position, out var queue)) stepQueues[pipePlan[i].Position] = queue = new Queue<int>();
                    queue.Enqueue(startIndex + i);
                }

                // Holds the chain index opened by the latest start callback. The finish callback
                // closes that step and resets the index, so a finish without a matched start
                // touches nothing.
                int currentStep = -1;
                return await pipesScoped.RunPipeNowAsync(
                    id,
                    "csv",
                    CancellationToken.None,
                    eventId =>
                    {
                        // A value with no queue, or with an exhausted queue, gives -1, and that
                        // event is not shown on the chain.
                        currentStep = stepQueues.TryGetValue(eventId, out var q) && q.Count > 0 ? q.Dequeue() : -1;
                        if (currentStep >= 0) _tracker.StartStep(runId, currentStep);
                    },
                    r =>
                    {
                        if (currentStep >= 0)
                            _tracker.FinishStep(runId, currentStep, r.Success, r.Success ? null : r.Error);
                        currentStep = -1;
                    });
            }

            // EventFired records whether any pipe was resolved to run, Connector or optional,
            // before any of them starts.
            var result = new FileIngestResultDto
            {
                TableName = "Microsoft 365",
                EventFired = pipeId.HasValue || optional.Any(static o => o.PipeId.HasValue)
            };

            // The index of the open build section, or -1. The catch below reads it to mark where a
            // failed build stopped.
            int currentSection = -1;
            void AdvanceTo(int idx)
            {
                // Out-of-range or backward moves are ignored, so a repeated or late progress
                // callback cannot reopen a finished section.
                if (idx < 0 || idx >= sections.Count || idx <= currentSection) return;
                // For example, with section 0 open, AdvanceTo(3) finishes 0, starts and finishes 1
                // and 2, then opens 3.
                if (currentSection >= 0) _tracker.FinishStep(runId, currentSection, true);
                // A step that never opened (a build that skipped earlier sections) completes
                // rather than sitting blank at 0%.
                for (var skipped = currentSection + 1; skipped < idx; skipped++)
                {
                    _tracker.StartStep(runId, skipped);
                    _tracker.FinishStep(runId, skipped, true);
                }
                _tracker.StartStep(runId, idx);
                currentSection = idx;
            }

            // Runs each optional file's load pipe in chain order, appends its outcome line to the
            // message, then completes the run and posts the outcome alert.
            async Task RunOptionalLoadsAsync(IPipeService pipesScoped)
            {
                // Optional plans follow the sections and the Connector plan. The offset grows by
                // each plan's count, and a missing pipe's plan is empty, so it adds nothing.
                var stepOffset = pipeStepOffset + plan.Count;
                foreach (var o in optional)
                {
                    var pipeFailed = false;
                    string? failure;
                    // A missing pipe leaves pipeFailed false, so its line gets no "replace the
                    // file" advice.
                    if (o.PipeId is null)
                        failure = $"no active pipe has {o.SourceTable} as its source table. Check Admin → Pipes.";
                    else
                    {
                        try
                        {
                            var pipeRun = await RunPipeAsync(pipesScoped, o.PipeId.Value, o.Plan, stepOffset);
                            // Takes the first step that reports Success == false; its error
                            // supplies the message when present.
                            var failed = pipeRun?.Steps.FirstOrDefault(s => s.Success == false);
                            _log.LogInformation("M365 CSV report: {File} pipe {PipeId} \"{Name}\" finished: '{Status}'.",
                                o.Label, o.PipeId, o.PipeName, pipeRun?.Status);
                            // Any status other than "completed" counts as failed, including a null
                            // run result.
                            pipeFailed = pipeRun?.Status != "completed";
                            if (!pipeFailed)
                                failure = null;
                            else if (string.IsNullOrWhiteSpace(failed?.Error))
                                failure = $"the {o.PipeName} pipe ended as {(pipeRun?.Status ?? "not run").Replace('_', ' ')}.";
                            else
                                // A failed step's error line starts with its five-character code; the rest is the message.
                                failure = Regex.Replace(failed!.Error!.Trim(), @"^[0-9A-Z]{5}:\s*", "");
                        }
                        catch (Exception ex)
                        {
                            _log.LogError(ex, "M365 CSV report run {RunId}: the {File} pipe {PipeId} could not be run.", runId, o.Label, o.PipeId);
                            // An exception leaves pipeFailed false, so this line also gets no
                            // "replace the file" advice.
                            failure = $"the {o.PipeName} pipe could not be run. Details are in the server log.";
                        }
                    }
                    stepOffset += o.Plan.Count;

                    string loadLine;
                    if (failure is null)
                        loadLine = $"The {o.Label} report was loaded.";
                    else
                    {
                        // Any optional failure marks the run as needing attention but leaves
                        // Success as it was.
                        result.EventFailed = true;
                        result.Errors.Add(failure);
                        // Adds a full stop unless the text already ends with '.', '!' or '?'.
                        if (!".!?".Contains(failure[^1])) failure += ".";
                        // The advice is added only when the pipe ran and did not complete. The
                        // sentence about the Microsoft 365 report appears only after a full build.
                        loadLine = $"The {o.Label} report was not loaded: {failure}"
                            + (pipeFailed
                                ? (optionalOnly ? "" : " The Microsoft 365 report itself is complete.") + " Replace the file and select Generate Report again."
                                : "");
                    }
                    // Outcome lines are joined to any Connector message with a single space.
                    result.Message = result.Message.Length == 0 ? loadLine : $"{result.Message} {loadLine}";
                }

                // The run completes only after every optional load, and the alert title follows
                // EventFailed.
                _tracker.Complete(runId, result);
                await Alert(result.EventFailed ? "Microsoft 365 import needs attention" : "Microsoft 365 import finished", result.Message);
            }

            try
            {
                // The scope lives for the whole run, and the build and pipes use the services
                // resolved from it.
                using var scope = _scopes.CreateScope();
                var csvScoped = scope.ServiceProvider.GetRequiredService<IM365CsvImportService>();
                var pipesScoped = scope.ServiceProvider.GetRequiredService<IPipeService>();

                // ── Visio / Project only: just their load pipe(s) ───
                if (optionalOnly)
                {
                    // Success is set before the loads, since optional failures only set
                    // EventFailed.
                    result.Success = true;
                    await RunOptionalLoadsAsync(pipesScoped);
                }
                // ── The M365 build, then the Connector pipe, then the optional load pipes.
                else
                {
                    // Opens the first section before the build starts, so the chain shows progress
                    // at once.
                    if (sections.Count > 0) AdvanceTo(0);
                    var processed = await csvScoped.ProcessAsync(CancellationToken.None,
                        // With sections, each started section advances the chain; without them,
                        // the generic staging progress is reported.
                        (label, step, total) =>
                        {
                            // The callback's step is 1-based, so step 1 advances to section 0.
                            if (sections.Count == 0) _tracker.ReportStagingProgress(runId, label, step, total);
                            else AdvanceTo(step - 1);
                        });
                    // Advances to the last section, which completes any the build skipped, then
                    // closes it. Resetting currentSection keeps the catch below from marking a
                    // finished section as failed.
                    if (sections.Count > 0) { AdvanceTo(sections.Count - 1); _tracker.FinishStep(runId, currentSection, true); currentSection = -1; }
                    _log.LogInformation("M365 CSV report generated by {User}: {Sections} section(s).",
                        user, processed.SectionsProcessed);
                    // Registered only now for a build without sections; pipeStepOffset is 0 here,
                    // so the Connector indices match this list.
                    if (sections.Count == 0)
                        _tracker.BeginChainSteps(runId, eventSteps);

                    // Without a Connector pipe, the run still succeeds but needs attention, and
                    // the optional loads append their lines to this message.
                    if (!pipeId.HasValue)
                    {
                        // Files are processed; the Connector pipe could not run, so exposures and
                        // recommendations were not refreshed.
                        result.Success = true;
                        result.EventFailed = true;
                        result.Message = $"Files processed, but no active Connector pipe was found — exposures and recommendations were NOT refreshed. Check Admin → Pipes for a single active pipe of type Connector.{filterNote}";
                        await RunOptionalLoadsAsync(pipesScoped);
                    }
                    else
                    {
                        var pipeRun = await RunPipeAsync(pipesScoped, pipeId.Value, plan, pipeStepOffset);

                        var failed = pipeRun?.Steps.FirstOrDefault(s => s.Success == false);
                        _log.LogInformation("M365 CSV report: Connector pipe {PipeId} \"{Name}\" finished: '{Status}', {Steps} step(s).",
                            pipeId, pipeName, pipeRun?.Status, pipeRun?.Steps.Count ?? 0);

                        result.Success = true;
                        // Three outcomes: "completed" is clean, "completed_with_errors" needs
                        // attention, and anything else, including a null run, reads as failed or
                        // stopped.
                        if (pipeRun?.Status == "completed")
                            result.Message = $"Done — files processed and the {pipeName} pipe completed.";
                        else if (pipeRun?.Status == "completed_with_errors")
                        {
                            result.EventFailed = true;
                            result.Message = $"Files processed; the {pipeName} pipe completed with errors — details on Admin → Pipes.";
                        }
                        else
                        {   // failed, or stopped
                            result.EventFailed = true;
                            // For example, a failed step at Position 3 with TargetLabel "Load
                            // users" gives " at step 3 (Load users)".
                            var at = failed is null ? "" : $" at step {failed.Position}{(string.IsNullOrWhiteSpace(failed.TargetLabel) ? "" : $" ({failed.TargetLabel})")}";
                            var reason = string.IsNullOrWhiteSpace(failed?.Error) ? "" : $": {failed.Error}";
                            // A stopped pipe reads "stopped"; any other status is shown as
                            // reported, for example "failed".
                            result.Message = $"Files processed, but the {pipeName} pipe {(pipeRun?.Status == "stopped" ? "stopped" : pipeRun?.Status)}{at}{reason} — details on Admin → Pipes.";
                            if (!string.IsNullOrWhiteSpace(failed?.Error)) result.Errors.Add(failed!.Error!);
                        }
                        // The filter note follows every Connector outcome.
                        result.Message += filterNote;

                        await RunOptionalLoadsAsync(pipesScoped);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "M365 CSV report run {RunId} failed.", runId);
                // Only an InvalidOperationException's message reaches the admin; other exceptions
                // read "Generate failed." and are detailed in the log.
                var message = ex is InvalidOperationException ? ex.Message : "Generate failed.";
                if (currentSection >= 0) _tracker.FinishStep(runId, currentSection, false, message);   // the build is one procedure: its failure reads once, where it stopped
                _tracker.Fail(runId, message);
                await Alert("Microsoft 365 import failed", message);
            }
        }, CancellationToken.None);

        _log.LogInformation("M365 CSV report started by {User} as run {RunId}.", user, runId);
        // Returns before the background task finishes; the client follows the run through this id.
        return Accepted(new { runId });
    }

    /// <summary>The pipe's step plan in run order as [(targetType, targetId, position, label)].</summary>
    private async Task<IReadOnlyList<(char TargetType, int TargetId, int Position, string Label)>> EventPlanAsync(int pipeId, CancellationToken ct)
    {
        try
        {
            // Steps are ordered by Position, and each target type is reduced to its first
            // character in upper case, defaulting to 'E' when the type is null or empty. For
            // example, "procedure" becomes 'P'.
            var pipe = await _pipes.GetAsync(pipeId, ct);
            var chain = (pipe?.Steps ?? []).OrderBy(s => s.Position)
                .Select(s => (Type: char.ToUpperInvariant((s.TargetType ?? "E").FirstOrDefault('E')), s.TargetId))
                .ToList();
            return await _events.GetChainEventPlanAsync(chain, ct);
        }
        catch (Exception ex)
        {
            // Any failure gives an empty plan: the pipe can still run, but its events are not
            // shown as chain steps.
            _log.LogWarning(ex, "M365 CSV report: could not resolve the event plan for pipe {PipeId}; progress steps unavailable.", pipeId);
            return [];
        }
    }

    /// <summary>
    /// Loads the Azure usage file, then returns 202 with a run id and works out the Azure findings in the
    /// background through the Azure pipe; the outcome is posted as an alert. Only ONE run at a time.
    /// </summary>
    [HttpPost("azure/usage")]
    [RequestSizeLimit(1_073_741_824)]
    [RequestFormLimits(MultipartBodyLengthLimit = 1_073_741_824)]
    public async Task<IActionResult> AzureUsageUpload(IFormFile file, [FromQuery] string? clientRunId = null, CancellationToken ct = default)
    {
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "file form field required." });
        // The exchange sets the flag to 1 only when it was 0 and returns the old value, so a
        // returned 1 means another Azure run already holds it and this request gets 409.
        if (Interlocked.CompareExchange(ref _azureRunning, 1, 0) == 1)
            return Conflict(new { error = "An Azure usage file is already loading. Wait for it to finish, then try again." });

        // Until the file is loaded, ANY exit releases the run guard, or it stays stuck until the next restart.
        var user = User?.Identity?.Name ?? "(unknown)";
        string runId;
        AzureUsageImportResultDto loaded;
        try
        {
            // Tracking begins inside the guarded block, so a failure in BeginStaging also releases
            // the flag.
            runId = _tracker.BeginStaging(clientRunId, "Azure usage");
            _tracker.ReportStagingProgress(runId, "Reading the Azure usage file");
            try
            {
                await using var stream = file.OpenReadStream();
                loaded = await _azure.LoadAsync(stream, file.FileName, ct);
            }
            catch (InvalidOperationException ex)
            {
                // The inner return exits without reaching the outer catch, so the flag is released
                // here.
                _tracker.Fail(runId, ex.Message);   // staging rejection — show the admin why the file was refused
                Volatile.Write(ref _azureRunning, 0);
                return BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                // Other load failures are recorded and rethrown; the outer catch then releases the
                // flag and rethrows again.
                _tracker.Fail(runId, "The Azure usage file could not be loaded.");
                _log.LogError(ex, "Azure usage file {File} from {User} failed to load.", file.FileName, user);
                throw;
            }
        }
        catch
        {
            Volatile.Write(ref _azureRunning, 0);
            throw;
        }

        _log.LogInformation("Azure usage file {File} loaded by {User}: {Rows} row(s), {Months} subscription month(s).",
            file.FileName, user, loaded.Rows, loaded.Months.Count);
        // Reports rows out of rows, so the loading phase shows as complete before the background
        // work starts.
        _tracker.ReportStagingProgress(runId, "Working out the Azure savings", loaded.Rows, loaded.Rows);

        // Dispatched to the background with its own scope; the one alert carries the full outcome.
        var alertUser = User.GetAuthUserId();
        // For example, 12345 rows over 3 months read "12,345 cost row(s) loaded for 3 subscription
        // month(s)".
        var loadedText = $"{loaded.Rows:N0} cost row(s) loaded for {loaded.Months.Count} subscription month(s)";
        // From here on, the flag is released by this task's finally block rather than by the
        // request.
        _ = Task.Run(async () =>
        {
            var result = new FileIngestResultDto
            {
                TableName = "Azure usage",
                RowsLoaded = loaded.Rows,
                EventFired = true
            };
            try
            {
                using var scope = _scopes.CreateScope();
                var azureScoped = scope.ServiceProvider.GetRequiredService<IAzureUsageImportService>();
                // The callback links the pipe's own run id to this tracker run.
                var processed = await azureScoped.ProcessAsync(
                    pipeRunId => _tracker.AttachPipeRun(runId, pipeRunId),
                    CancellationToken.None);
                result.Success = true;
                // A null status means no pipe ran, so EventFired is cleared even though the file
                // loaded.
                if (processed.PipeStatus is null)
                {
                    result.EventFired = false;
                    result.EventFailed = true;
                    result.Message = $"{loadedText}, but no Azure pipe ran, so the Azure findings were not refreshed. Check Admin → Pipes for one active pipe of type ConnectorAzure.";
                }
                else if (processed.PipeStatus == "completed")
                    result.Message = $"{loadedText}. The Azure findings are up to date.";
                else
                {
                    result.EventFailed = true;
                    // For example, "completed_with_errors" reads "completed with errors", followed
                    // by the failed step when one is reported.
                    result.Message = $"{loadedText}, but the {processed.PipeName} pipe {processed.PipeStatus.Replace('_', ' ')}"
                        + (processed.FailedStep is null ? "" : $" at {processed.FailedStep}") + ". Details are on Admin → Pipes.";
                    if (processed.FailedStep is not null) result.Errors.Add(processed.FailedStep);
                }
                _tracker.Complete(runId, result);
                await PostAlertAsync(alertUser, result.EventFailed ? "Azure usage import needs attention" : "Azure usage import finished",
                    result.Message, runId);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Azure usage run {RunId} failed after the file loaded.", runId);
                // The exception's message is always appended here, unlike the Microsoft 365 path.
                var msg = loadedText + ", but working out the savings failed: " + ex.Message;
                _tracker.Fail(runId, msg);
                await PostAlertAsync(alertUser, "Azure usage import failed", msg, runId);
            }
            finally
            {
                Volatile.Write(ref _azureRunning, 0);   // released on every outcome
            }
        }, CancellationToken.None);

        // The 202 also returns the row, month and skipped counts from the load.
        return Accepted(new { runId, rows = loaded.Rows, months = loaded.Months.Count, skipped = loaded.Skipped });
    }

    /// <summary>One Azure usage run at a time.</summary>
    private static int _azureRunning;

    /// <summary>Posts an alert for a finished import (best-effort).</summary>
    private async Task PostAlertAsync(string? alertUser, string title, string message, string runId)
    {
        // The outcome lands after the response, so the request scope may be gone —
        // resolve at the moment of the alert.
        try
        {
            using var alertScope = _scopes.CreateScope();
            await alertScope.ServiceProvider.GetRequiredService<IFileIngestionRepository>()
                .PostAlertAsync(alertUser, title, message, CancellationToken.None);
        }
        catch (Exception ex) { _log.LogError(ex, "Azure usage run {RunId}: could not post the outcome alert.", runId); }
    }
}
