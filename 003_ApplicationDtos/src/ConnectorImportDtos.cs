/*
 * Shapes of the connector imports: a file ingest outcome, a tracked import run, the Azure usage
 * load and process results, and pipes with their steps and runs.
 */
namespace Application.Dtos;

/// <summary>The outcome of one file import, as the run tracker and alerts report it.</summary>
public sealed class FileIngestResultDto
{
    public string TableName { get; set; } = "";
    public int RowsLoaded { get; set; }
    public bool Success { get; set; }
    public bool EventFired { get; set; }
    public bool EventFailed { get; set; }
    public string Message { get; set; } = "";
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// One import run as the run tracker holds it: "staging", "running", "completed" or "failed", the
/// staging progress, the chain steps, the attached pipe run and the outcome.
/// </summary>
public sealed class ImportRunDto
{
    public string Source { get; init; } = "";
    public string Status { get; set; } = "staging";
    public string? Label { get; set; }
    public int? Current { get; set; }
    public int? Total { get; set; }
    public List<ImportRunStepDto> Steps { get; set; } = [];
    public int? PipeRunId { get; set; }
    public FileIngestResultDto? Result { get; set; }
    public string? Error { get; set; }
}

/// <summary>One step of a run's chain ('S' a build section, 'E' an event) and how far it got.</summary>
public sealed record ImportRunStepDto(char Type, int Position, string Label)
{
    public string Status { get; set; } = "pending";
    public string? Error { get; set; }
}

/// <summary>What one Azure usage file loaded.</summary>
public sealed class AzureUsageImportResultDto
{
    public int Rows { get; set; }
    public List<string> Months { get; set; } = new();
    public int Skipped { get; set; }
}

/// <summary>How the Azure pipe ended; PipeStatus is null when no pipe ran.</summary>
public sealed class AzureUsageProcessResultDto
{
    public string? PipeStatus { get; set; }
    public string? PipeName { get; set; }
    public string? FailedStep { get; set; }
}

/// <summary>A pipe as listed by type or found by its source table.</summary>
public sealed class PipeTriggerDto
{
    public int PipeId { get; set; }
    public string Name { get; set; } = "";
    public string PipeType { get; set; } = "";
    public string? SourceTable { get; set; }
    public bool Active { get; set; }
}

/// <summary>A pipe with its steps.</summary>
public sealed class PipeDto
{
    public int PipeId { get; set; }
    public string Name { get; set; } = "";
    public List<PipeStepDto> Steps { get; set; } = new();
}

/// <summary>One step of a pipe: an event ('E') or a collection of events ('C').</summary>
public sealed class PipeStepDto
{
    public int Position { get; set; }
    public string? TargetType { get; set; }
    public int TargetId { get; set; }
}

/// <summary>One run of a pipe and its steps' outcomes.</summary>
public sealed class PipeRunDto
{
    public int PipeRunId { get; set; }
    public string Status { get; set; } = "";
    public List<PipeRunStepDto> Steps { get; set; } = new();
}

/// <summary>One event run within a pipe run.</summary>
public sealed class PipeRunStepDto
{
    public int Position { get; set; }
    public string? TargetLabel { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}
