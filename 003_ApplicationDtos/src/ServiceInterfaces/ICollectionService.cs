/*
 * Event collections: resolves a pipe's chain of targets to the events it runs, in order.
 */
namespace Application.ServiceInterfaces;

public interface ICollectionService
{
    Task<IReadOnlyList<(char TargetType, int TargetId, int Position, string Label)>> GetChainEventPlanAsync(
        IReadOnlyList<(char TargetType, int TargetId)> chain, CancellationToken ct = default);
}
