/*
 * Exposes the dashboard operations by forwarding each one to the BrivelinDashboard repository on the
 * unit of work and returning its task directly, without awaiting it. Every method passes its
 * arguments on as given, except GetItemDataAsync, which unpacks its request into separate values.
 * No checks, caching or error handling happen here, so exceptions and null results come straight
 * from the repository.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;

namespace Service.Services;

public sealed class BrivelinDashboardService : IBrivelinDashboardService
{
    private readonly ICVUnitOfWork _uow;

    /// <summary>
    /// Holds the unit of work rather than a repository; each call reads the BrivelinDashboard
    /// property at the moment it is made.
    /// </summary>
    public BrivelinDashboardService(ICVUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// draft defaults to false and is passed on with the caller's identity, role and requestMarkers
    /// unchanged.
    /// </summary>
    public Task<BrivelinDashboardDto> GetDashboardAsync(string reference, int? dashboardId, string? authUser, string? authUserId, int roleId, Dictionary<string, string> requestMarkers, bool draft = false, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetDashboardAsync(reference, dashboardId, authUser, authUserId, roleId, requestMarkers, draft, ct);

    /// <summary>
    /// Splits the request into DashboardId, ItemUuid, Markers and Draft for the repository call, so
    /// a null req throws NullReferenceException here before the repository is reached.
    /// </summary>
    public Task<BrivelinItemDataResponse> GetItemDataAsync(BrivelinItemDataRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetItemDataAsync(req.DashboardId, req.ItemUuid, req.Markers, authUser, authUserId, roleId, req.Draft, ct);

    public Task<string> GetMenuJsonAsync(int? parentId, bool? activeOnly, int? depth, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetMenuJsonAsync(parentId, activeOnly, depth, ct);

    public Task<BrivelinEditorSchemaDto> GetSchemaAsync(int id, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetSchemaAsync(id, ct);

    public Task<BrivelinSaveResult> SaveAsync(BrivelinSaveRequest req, CancellationToken ct = default)
        => _uow.BrivelinDashboard.SaveAsync(req, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _uow.BrivelinDashboard.DeleteAsync(id, ct);

    /// <summary>
    /// Unlike GetItemDataAsync, the preview request goes to the repository whole.
    /// </summary>
    public Task<BrivelinItemDataResponse> GetPreviewDataAsync(BrivelinPreviewDataRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetPreviewDataAsync(req, authUser, authUserId, roleId, ct);

    public Task<List<BrivelinClassOption>> GetClassOptionsAsync(CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetClassOptionsAsync(ct);

    public Task<List<BrivelinCollectionOption>> GetClassCollectionsAsync(int classId, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetClassCollectionsAsync(classId, ct);

    public Task<BrivelinCollectionRef?> GetCollectionRefAsync(int collectionId, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetCollectionRefAsync(collectionId, ct);

    public Task<BrivelinDraftSaveResult> SaveDraftAsync(int id, BrivelinDraftSaveRequest req, string? savedBy, CancellationToken ct = default)
        => _uow.BrivelinDashboard.SaveDraftAsync(id, req, savedBy, ct);

    public Task DiscardDraftAsync(int id, CancellationToken ct = default)
        => _uow.BrivelinDashboard.DiscardDraftAsync(id, ct);

    /// <summary>
    /// testMarkers and the caller's identity and role are passed on unchanged, as they are for
    /// PublishDraftAsync.
    /// </summary>
    public Task<BrivelinDraftReview> ReviewDraftAsync(int id, Dictionary<string, string> testMarkers, string? authUser, string? authUserId, int roleId, CancellationToken ct = default)
        => _uow.BrivelinDashboard.ReviewDraftAsync(id, testMarkers, authUser, authUserId, roleId, ct);

    public Task<BrivelinPublishResult> PublishDraftAsync(int id, BrivelinPublishRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default)
        => _uow.BrivelinDashboard.PublishDraftAsync(id, req, authUser, authUserId, roleId, ct);

    public Task<List<BrivelinVersionDto>> GetVersionsAsync(int id, CancellationToken ct = default)
        => _uow.BrivelinDashboard.GetVersionsAsync(id, ct);

    public Task<BrivelinDraftSaveResult> RestoreVersionAsync(int id, int versionId, string? savedBy, CancellationToken ct = default)
        => _uow.BrivelinDashboard.RestoreVersionAsync(id, versionId, savedBy, ct);
}
