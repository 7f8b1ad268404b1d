/*
 * Shapes used by the connectors: one connector's client-credential settings, with a check that
 * tenant, client id and secret are all set; an import filter value with its staged row count; and
 * the run log's rows, per endpoint and per run.
 */
namespace Application.Dtos;

/// <summary>Client-credential settings for one connector, as LoadTokenOptionsAsync reads them.</summary>
public sealed class MsTokenOptions
{
    public string TenantId { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string ConnectorType { get; set; } = "";
    public string? TokenEndpoint { get; set; }
    public string AuthMode { get; set; } = "client";
    /// <summary>True when tenant, client id and secret are all set.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}

/// <summary>One value of an import filter and how many staged rows carry it.</summary>
public sealed class ImportFilterValueDto
{
    public string Value { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>One endpoint's row of the connector run log.</summary>
public sealed class ConnectorEndpointStatusDto
{
    public string Endpoint { get; set; } = "";
    public DateTime? StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public bool? Success { get; set; }
    public int RowCount { get; set; }
    public string? Error { get; set; }
    public int? ProgressCurrent { get; set; }
    public int? ProgressTotal { get; set; }
    public string? Source { get; set; }
}

/// <summary>One run-log row as GetRecentRunsAsync lists it.</summary>
public sealed class ConnectorRunRowDto
{
    public Guid RunId { get; set; }
    public string Endpoint { get; set; } = "";
    public DateTime? StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public bool? Success { get; set; }
    public int? RowCountOut { get; set; }
    public string? Error { get; set; }
}
