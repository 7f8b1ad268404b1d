/*
 * Storage behind the connector runs: loads a connector's token settings, claims the daily run,
 * records each run endpoint's start, progress and outcome, stages and reads the raw Graph JSON,
 * filters staged data by user domain, processes a staged run, reads and sets global properties,
 * lists the run log, and loads and processes the Azure daily usage.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>
/// Every member is asynchronous and takes a CancellationToken that callers may omit, as it defaults
/// to none; runs are keyed by a Guid run id and, within a run, by an endpoint name string.
/// </summary>
public interface IM365StagingRepository
{
    Task<MsTokenOptions> LoadTokenOptionsAsync(string connectorType, CancellationToken ct = default);
    /// <summary>
    /// The day is passed as a string and the bool result tells the caller whether the claim was
    /// taken; ReleaseDayClaimAsync takes no day, so the release names no particular claim.
    /// </summary>
    Task<bool> TryClaimDayAsync(string today, CancellationToken ct = default);
    Task ReleaseDayClaimAsync(CancellationToken ct = default);
    Task InitRunEndpointsAsync(Guid runId, IEnumerable<string> endpoints, CancellationToken ct = default);
    /// <summary>
    /// The optional source comes after the token, so a caller that sets source must pass the token
    /// first or name the parameter; when omitted it is "connector".
    /// </summary>
    Task StartRunAsync(Guid runId, string endpoint, CancellationToken ct = default, string source = "connector");
    Task UpdateProgressAsync(Guid runId, string endpoint, int current, int total, CancellationToken ct = default);
    /// <summary>
    /// success is a nullable bool, so a completion can be recorded with no verdict; error is
    /// nullable and sits beside the int rowCount.
    /// </summary>
    Task CompleteRunAsync(Guid runId, string endpoint, bool? success, int rowCount, string? error, CancellationToken ct = default);
    Task InsertGraphJsonAsync(Guid runId, string endpoint, string json, CancellationToken ct = default);
    Task<string?> GetGraphJsonAsync(Guid runId, string endpoint, CancellationToken ct = default);
    Task<List<ImportFilterValueDto>> GetStagedUserDomainsAsync(Guid runId, CancellationToken ct = default);
    /// <summary>
    /// The veto callback is handed the outcomes as a read-only list and returns a nullable string,
    /// so the caller sees the outcomes while the filter runs.
    /// </summary>
    Task<List<M365DomainFilterOutcomeDto>> FilterStagedRunByDomainAsync(Guid runId, IReadOnlyCollection<string> domains, Func<IReadOnlyList<M365DomainFilterOutcomeDto>, string?> veto, CancellationToken ct = default);
    Task<int?> GetOptionalActivityRowsAsync(string sourceTable, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a call can answer with no pair at all instead of the Before and
    /// After ints.
    /// </summary>
    Task<(int Before, int After)?> FilterOptionalActivityByDomainAsync(string sourceTable, IReadOnlyCollection<string> domains, CancellationToken ct = default);
    /// <summary>
    /// onProgress is optional and comes after the token; it takes a string and two ints.
    /// </summary>
    Task<int> ProcessRunAsync(Guid runId, CancellationToken ct = default, Action<string, int, int>? onProgress = null);
    Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default);
    Task<int> ProcessSecurityRunAsync(Guid runId, CancellationToken ct = default);
    Task<long> CountIntuneInstallsAsync(CancellationToken ct = default);
    Task<string?> GetGlobalPropertyAsync(string name, CancellationToken ct = default);
    Task SetGlobalPropertyAsync(string name, string value, CancellationToken ct = default);
    Task<List<ConnectorEndpointStatusDto>> GetLatestEndpointStatusAsync(CancellationToken ct = default);
    Task<List<ConnectorRunRowDto>> GetRecentRunsAsync(int take, CancellationToken ct = default);
    Task<List<ConnectorEndpointStatusDto>> GetRunEndpointsAsync(Guid runId, CancellationToken ct = default);
    Task<List<O365SkuLookupDto>> GetO365SkuLookupAsync(CancellationToken ct = default);
    /// <summary>
    /// The month's rows arrive as one DataTable, together with the subscription id and the billing
    /// period start.
    /// </summary>
    Task ReplaceDailyUsageMonthAsync(string subscriptionId, DateTime billingPeriodStart, System.Data.DataTable rows, CancellationToken ct = default);
    Task ProcessAzureDailyUsageAsync(CancellationToken ct = default);
}
