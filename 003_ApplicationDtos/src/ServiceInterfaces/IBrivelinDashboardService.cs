/*
 * Service interfaces for Brivelin dashboards and objects. Dashboards: reading a dashboard, its item
 * data and the menu, the editor's schema, save and delete, previewing a query, class and collection
 * options, and the draft workflow of save, discard, review, publish and version restore. Objects:
 * get, save, delete and duplicate by id.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>
/// Reads, preview, draft review and publish carry the acting user as an optional name and id plus a
/// role id, while schema, save, delete, draft save, discard and version calls take only ids,
/// requests or a savedBy name.
/// </summary>
public interface IBrivelinDashboardService
{
    /// <summary>
    /// draft defaults to false and sits before the token, so a caller that omits it reads with
    /// draft false; requestMarkers is a name to value map.
    /// </summary>
    Task<BrivelinDashboardDto> GetDashboardAsync(string reference, int? dashboardId, string? authUser, string? authUserId, int roleId, Dictionary<string, string> requestMarkers, bool draft = false, CancellationToken ct = default);
    Task<BrivelinItemDataResponse> GetItemDataAsync(BrivelinItemDataRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default);
    Task<string> GetMenuJsonAsync(int? parentId, bool? activeOnly, int? depth, CancellationToken ct = default);
    Task<BrivelinEditorSchemaDto> GetSchemaAsync(int id, CancellationToken ct = default);
    Task<BrivelinSaveResult> SaveAsync(BrivelinSaveRequest req, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<BrivelinItemDataResponse> GetPreviewDataAsync(BrivelinPreviewDataRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default);
    Task<List<BrivelinClassOption>> GetClassOptionsAsync(CancellationToken ct = default);
    Task<List<BrivelinCollectionOption>> GetClassCollectionsAsync(int classId, CancellationToken ct = default);
    /// <summary>
    /// The nullable result lets a lookup by collection id come back empty.
    /// </summary>
    Task<BrivelinCollectionRef?> GetCollectionRefAsync(int collectionId, CancellationToken ct = default);
    /// <summary>
    /// SaveDraftAsync and RestoreVersionAsync both return BrivelinDraftSaveResult, and both take
    /// the dashboard id and a nullable savedBy name.
    /// </summary>
    Task<BrivelinDraftSaveResult> SaveDraftAsync(int id, BrivelinDraftSaveRequest req, string? savedBy, CancellationToken ct = default);
    Task DiscardDraftAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// testMarkers is a name to value map, passed with the same user and role arguments as
    /// GetDashboardAsync takes.
    /// </summary>
    Task<BrivelinDraftReview> ReviewDraftAsync(int id, Dictionary<string, string> testMarkers, string? authUser, string? authUserId, int roleId, CancellationToken ct = default);
    Task<BrivelinPublishResult> PublishDraftAsync(int id, BrivelinPublishRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default);
    Task<List<BrivelinVersionDto>> GetVersionsAsync(int id, CancellationToken ct = default);
    Task<BrivelinDraftSaveResult> RestoreVersionAsync(int id, int versionId, string? savedBy, CancellationToken ct = default);
}

/// <summary>
/// Mirrors IBrivelinObjectRepository member for member: a get by id that may return null, a save
/// and a duplicate that return an int, and a delete.
/// </summary>
public interface IBrivelinObjectService
{
    Task<BrivelinObjectDto?> GetAsync(int id, CancellationToken ct = default);
    Task<int> SaveAsync(BrivelinObjectSaveRequest req, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<int> DuplicateAsync(int id, CancellationToken ct = default);
}
