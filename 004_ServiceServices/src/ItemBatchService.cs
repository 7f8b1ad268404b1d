/*
 * Forwards schema, prepare and execute calls for item batches to IItemBatchRepository unchanged
 * and returns its task directly, with no work of its own.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class ItemBatchService : IItemBatchService
{
    private readonly IItemBatchRepository _repo;

    public ItemBatchService(IItemBatchRepository repo) => _repo = repo;

    public Task<ItemBatchSchemaDto> GetSchemaAsync(string tableRef, bool devMode, CancellationToken ct = default)
        => _repo.GetSchemaAsync(tableRef, devMode, ct);

    public Task<ItemBatchPrepareResponse> PrepareAsync(ItemBatchPrepareRequest req, string authUser, CancellationToken ct = default)
        => _repo.PrepareAsync(req, authUser, ct);

    /// <summary>
    /// devMode and authUser go through untouched, as they do in GetSchemaAsync and PrepareAsync.
    /// </summary>
    public Task<ItemBatchExecuteResponse> ExecuteAsync(ItemBatchExecuteRequest req, string authUser, bool devMode, CancellationToken ct = default)
        => _repo.ExecuteAsync(req, authUser, devMode, ct);
}
