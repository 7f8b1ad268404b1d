/*
 * Keeps each import run's progress in memory: staging progress, chain steps, the attached pipe
 * run and the final outcome, read back by run id.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IImportRunTracker
{
    /// <summary>The run with this id, or null when this process does not hold it.</summary>
    ImportRunDto? Get(string runId);
    string BeginStaging(string? clientRunId, string source);
    void ReportStagingProgress(string runId, string label, int? current = null, int? total = null);
    void BeginChainSteps(string runId, IReadOnlyList<(char Type, int Position, string Label)> steps);
    void StartStep(string runId, int index);
    void FinishStep(string runId, int index, bool success, string? error = null);
    void AttachPipeRun(string runId, int pipeRunId);
    void Complete(string runId, FileIngestResultDto result);
    void Fail(string runId, string message);
}
