/*
 * Storage of item batches: reads the settable columns of a table, then prepares and executes a
 * batch that sets one column over a list of items on behalf of the acting user.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Storage of item batches: the schema of a table, then prepare and execute of a batch over its items.</summary>
public interface IItemBatchRepository
{
    Task<ItemBatchSchemaDto> GetSchemaAsync(string tableRef, bool devMode, CancellationToken ct = default);
    Task<ItemBatchPrepareResponse> PrepareAsync(ItemBatchPrepareRequest req, string authUser, CancellationToken ct = default);
    Task<ItemBatchExecuteResponse> ExecuteAsync(ItemBatchExecuteRequest req, string authUser, bool devMode, CancellationToken ct = default);
}
