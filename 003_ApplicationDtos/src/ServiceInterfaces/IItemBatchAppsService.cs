/*
 * The service over the item batches that assign an application to assets: prepare and execute, the
 * candidate applications of an asset, the collection classes and collections for an item type, and
 * an application's details.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Item batches that assign applications: prepare, candidates, execute, collection classes, collections and app details.</summary>
public interface IItemBatchAppsService
{
    Task<ItemBatchAppsPrepareResponse> PrepareAsync(ItemBatchAppsPrepareRequest req, string authUser, CancellationToken ct = default);
    Task<List<ItemBatchAppCandidateDto>> GetCandidateAppsAsync(string assetId, CancellationToken ct = default);
    Task ExecuteAsync(ItemBatchAppsExecuteRequest req, string authUser, CancellationToken ct = default);
    Task<List<ItemBatchAppsCollectionClassDto>> GetCollectionClassesAsync(string itemType, CancellationToken ct = default);
    Task<List<ItemBatchAppsCollectionDto>> GetCollectionsAsync(string itemType, int classId, string authUser, CancellationToken ct = default);
    Task<ItemBatchAppDetailsDto> GetAppDetailsAsync(string applicationId, CancellationToken ct = default);
}
