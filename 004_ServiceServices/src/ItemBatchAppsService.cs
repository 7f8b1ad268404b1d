/*
 * Passes each item batch application call straight to IItemBatchAppsRepository with the same
 * arguments and returns the repository's task without awaiting it. The service adds no checks,
 * caching or mapping, so what happens on an unknown id or an empty result is decided entirely by
 * the repository.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class ItemBatchAppsService : IItemBatchAppsService
{
    private readonly IItemBatchAppsRepository _repo;

    public ItemBatchAppsService(IItemBatchAppsRepository repo) => _repo = repo;

    /// <summary>
    /// authUser is forwarded exactly as given; any use or check of it happens in the repository.
    /// </summary>
    public Task<ItemBatchAppsPrepareResponse> PrepareAsync(ItemBatchAppsPrepareRequest req, string authUser, CancellationToken ct = default)
        => _repo.PrepareAsync(req, authUser, ct);

    public Task<List<ItemBatchAppCandidateDto>> GetCandidateAppsAsync(string assetId, CancellationToken ct = default)
        => _repo.GetCandidateAppsAsync(assetId, ct);

    public Task ExecuteAsync(ItemBatchAppsExecuteRequest req, string authUser, CancellationToken ct = default)
        => _repo.ExecuteAsync(req, authUser, ct);

    public Task<List<ItemBatchAppsCollectionClassDto>> GetCollectionClassesAsync(string itemType, CancellationToken ct = default)
        => _repo.GetCollectionClassesAsync(itemType, ct);

    public Task<List<ItemBatchAppsCollectionDto>> GetCollectionsAsync(string itemType, int classId, string authUser, CancellationToken ct = default)
        => _repo.GetCollectionsAsync(itemType, classId, authUser, ct);

    public Task<ItemBatchAppDetailsDto> GetAppDetailsAsync(string applicationId, CancellationToken ct = default)
        => _repo.GetAppDetailsAsync(applicationId, ct);
}
