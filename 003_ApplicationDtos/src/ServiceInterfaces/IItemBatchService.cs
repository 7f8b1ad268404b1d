/*
 * The service over item batches: reads the settable columns of a table, then prepares and executes
 * a batch that sets one column over a list of items.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Item batches: the schema of a table, then prepare and execute of a batch over its items.</summary>
public interface IItemBatchService
{
    Task<ItemBatchSchemaDto> GetSchemaAsync(string tableRef, bool devMode, CancellationToken ct = default);
    Task<ItemBatchPrepareResponse> PrepareAsync(ItemBatchPrepareRequest req, string authUser, CancellationToken ct = default);
    Task<ItemBatchExecuteResponse> ExecuteAsync(ItemBatchExecuteRequest req, string authUser, bool devMode, CancellationToken ct = default);
}
