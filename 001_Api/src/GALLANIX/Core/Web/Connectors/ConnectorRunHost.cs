/*
 * Starts the daily connector run when M365Connector:RunDaily is on: every
 * M365Connector:CheckMinutes (default 60) it claims the UTC day, and the instance that wins runs
 * ConnectorRun in its own scope. A run that throws gives the day back so a later check retries.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;

namespace GALLANIX.Core.Web.Connectors;

public sealed class ConnectorRunHost(IServiceScopeFactory scopes, IConfiguration cfg, ILogger<ConnectorRunHost> log) : BackgroundService
{
    /// <summary>Runs the connector if this call claims today; null when the day was already claimed.</summary>
    public async Task<ConnectorRunOutcomeDto?> RunTodayAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IM365StagingRepository>();
        if (!await repo.TryClaimDayAsync(DateTime.UtcNow.ToString("yyyy-MM-dd"), ct)) return null;
        try
        {
            return await scope.ServiceProvider.GetRequiredService<ConnectorRun>().RunAsync(ct);
        }
        catch
        {
            await repo.ReleaseDayClaimAsync(CancellationToken.None);
            throw;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!cfg.GetValue<bool>("M365Connector:RunDaily")) return;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(cfg.GetValue("M365Connector:CheckMinutes", 60)));
        do
        {
            try { await RunTodayAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { log.LogError(ex, "The connector run failed."); }
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
