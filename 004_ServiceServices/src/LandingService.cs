/*
 * Serves landing and insight data for assets, applications, application groups and users by
 * forwarding each call to ILandingRepository with the same arguments. Each lookup except
 * GetCollectionOptionsAsync returns a nullable result, so callers must handle null.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class LandingService : ILandingService
{
    private readonly ILandingRepository _repo;

    public LandingService(ILandingRepository repo) => _repo = repo;

    public Task<AssetLandingDto?> GetAssetAsync(string assetId, CancellationToken ct = default) => _repo.GetAssetAsync(assetId, ct);
    public Task<ApplicationLandingDto?> GetApplicationAsync(string applicationId, CancellationToken ct = default) => _repo.GetApplicationAsync(applicationId, ct);
    /// <summary>
    /// Application groups are looked up by an int id, unlike the string ids used for the others.
    /// </summary>
    public Task<AppGroupLandingDto?> GetAppGroupAsync(int appGroupId, CancellationToken ct = default) => _repo.GetAppGroupAsync(appGroupId, ct);
    public Task<UserLandingDto?> GetUserAsync(string userId, CancellationToken ct = default) => _repo.GetUserAsync(userId, ct);
    public Task<AssetInsightsDto?> GetAssetInsightsAsync(string assetId, CancellationToken ct = default) => _repo.GetAssetInsightsAsync(assetId, ct);
    public Task<UserInsightsDto?> GetUserInsightsAsync(string userId, CancellationToken ct = default) => _repo.GetUserInsightsAsync(userId, ct);
    public Task<ApplicationInsightsDto?> GetApplicationInsightsAsync(string applicationId, CancellationToken ct = default) => _repo.GetApplicationInsightsAsync(applicationId, ct);
    /// <summary>
    /// itemType and devMode are forwarded unchanged; this call returns a list rather than a
    /// nullable result.
    /// </summary>
    public Task<List<LandingCollectionOptionDto>> GetCollectionOptionsAsync(string itemId, string itemType, bool devMode, CancellationToken ct = default)
        => _repo.GetCollectionOptionsAsync(itemId, itemType, devMode, ct);
}
