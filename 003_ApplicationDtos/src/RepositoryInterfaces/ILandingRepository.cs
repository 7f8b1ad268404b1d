/*
 * Storage reads for the landing pages: the landing and insight data of assets, applications,
 * application groups and users, and the collection options of an item.
 */
// Reads landing and insight data for assets, applications, application groups and users.
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface ILandingRepository
{
    Task<AssetLandingDto?> GetAssetAsync(string assetId, CancellationToken ct = default);
    Task<ApplicationLandingDto?> GetApplicationAsync(string applicationId, CancellationToken ct = default);
    Task<AppGroupLandingDto?> GetAppGroupAsync(int appGroupId, CancellationToken ct = default);
    Task<UserLandingDto?> GetUserAsync(string userId, CancellationToken ct = default);
    Task<AssetInsightsDto?> GetAssetInsightsAsync(string assetId, CancellationToken ct = default);
    Task<UserInsightsDto?> GetUserInsightsAsync(string userId, CancellationToken ct = default);
    Task<ApplicationInsightsDto?> GetApplicationInsightsAsync(string applicationId, CancellationToken ct = default);
    Task<List<LandingCollectionOptionDto>> GetCollectionOptionsAsync(string itemId, string itemType, bool devMode, CancellationToken ct = default);
}
