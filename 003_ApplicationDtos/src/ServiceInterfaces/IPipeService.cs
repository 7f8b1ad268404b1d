/*
 * Pipes: lists by type, the trigger pipe of a source table, one pipe with its steps, and a run
 * that executes the steps in order, reporting each event as it starts and finishes.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IPipeService
{
    Task<IReadOnlyList<PipeTriggerDto>> ListPipesByTypeAsync(string pipeType, CancellationToken ct = default);
    Task<PipeTriggerDto?> GetTriggerPipeAsync(string sourceTable, CancellationToken ct = default);
    Task<PipeDto?> GetAsync(int pipeId, CancellationToken ct = default);
    Task<PipeRunDto?> RunPipeNowAsync(int pipeId, string triggeredBy, CancellationToken ct = default,
        Action<int>? onEventStart = null, Action<PipeRunStepDto>? onEventFinish = null);
}
