/*
 * One connector run: gets a token for each resource the registered syncs name (a resource whose
 * credentials are not set is left out), logs the run's endpoints, runs each sync in registration
 * order recording its start and completion (a failure is logged and the next sync goes on), then
 * processes the staged data, counts the Intune installs held, composes the outcome's message and
 * posts it as an alert. ConnectorRunHost starts it once a day through the day claim.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Service.Services;

namespace GALLANIX.Core.Web.Connectors;

public sealed class ConnectorRun(IEnumerable<IGraphEndpointSync> syncs, IM365StagingRepository repo,
    IM365TokenService tokens, IFileIngestionRepository alerts, IConfiguration cfg, ILogger<ConnectorRun> log)
{
    /// <summary>
    /// The Graph lists staged as returned, one GraphJsonEndpointSync each; registered before the
    /// other syncs, which read users and intuneManagedDevices of the same run.
    /// </summary>
    public static readonly (string Endpoint, string Url)[] PlainEndpoints =
    [
        ("users", "users"),
        ("subscribedSkus", "subscribedSkus"),
        ("intuneManagedDevices", "deviceManagement/managedDevices"),
        ("intuneMobileApps", "deviceAppManagement/mobileApps"),
        ("entraDevices", "devices"),
        ("activeUserDetail", "reports/getOffice365ActiveUserDetail(period='D7')?$format=application/json"),
        ("appUserDetail", "reports/getM365AppUserDetail(period='D7')?$format=application/json"),
    ];

    public async Task<ConnectorRunOutcomeDto> RunAsync(CancellationToken ct = default)
    {
        var outcome = new ConnectorRunOutcomeDto { RunId = Guid.NewGuid(), Source = "connector", PipeName = "connector" };
        // Resource → its access token, or the reason none could be had.
        var access = new Dictionary<string, (string? Token, string? Error)>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in syncs.Select(s => s.Resource).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var options = await repo.LoadTokenOptionsAsync(resource, ct);
            if (!options.IsConfigured) continue;
            try { access[resource] = ((await tokens.GetTokenAsync(options, ct)).AccessToken, null); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { access[resource] = (null, M365ErrorTranslator.Translate(ex)); }
        }
        var run = syncs.Where(s => access.ContainsKey(s.Resource)).ToList();
        await repo.InitRunEndpointsAsync(outcome.RunId, run.Select(s => s.Endpoint), ct);

        foreach (var sync in run)
        {
            await repo.StartRunAsync(outcome.RunId, sync.Endpoint, ct);
            var (token, error) = access[sync.Resource];
            var rows = 0;
            try
            {
                if (token is not null) rows = await sync.SyncAsync(outcome.RunId, token, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogWarning(ex, "Connector run {RunId}: {Endpoint} failed.", outcome.RunId, sync.Endpoint);
                error = M365ErrorTranslator.Translate(ex);
            }
            await repo.CompleteRunAsync(outcome.RunId, sync.Endpoint, error is null, rows, error, ct);
            outcome.Endpoints.Add(new ConnectorEndpointOutcome(sync.Endpoint, error is null, rows, error,
                (sync as IntuneAppDevicesSync)?.Note));
        }

        outcome.ProcessingEnabled = cfg.GetValue("M365Connector:ProcessReports", true);
        if (outcome.ProcessingEnabled && outcome.SucceededCount > 0)
        {
            try
            {
                outcome.SectionsLoaded = await repo.ProcessRunAsync(outcome.RunId, ct) + await repo.ProcessSecurityRunAsync(outcome.RunId, ct);
                outcome.IntuneInstallsHeld = await repo.CountIntuneInstallsAsync(ct);
                outcome.PipeStatus = "completed";
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogError(ex, "Connector run {RunId}: processing failed.", outcome.RunId);
                outcome.PipeStatus = "failed";
            }
        }

        var message = ConnectorRunMessage.Compose("Microsoft 365, Azure and ServiceNow", outcome, isSingleUser: false);
        await alerts.PostAlertAsync(null, "Connector run", message.Text, ct);
        return outcome;
    }
}
