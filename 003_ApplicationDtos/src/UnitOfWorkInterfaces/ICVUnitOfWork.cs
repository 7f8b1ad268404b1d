/*
 * The unit of work the dashboard service goes through, which holds the Brivelin dashboard
 * repository, and that repository's interface: dashboards, the menu, the editor schema, save and
 * delete, query previews and item data, class and collection options, and the draft, review,
 * publish and version workflow.
 */
using Application.Dtos;

namespace Application.UnitOfWorkInterfaces;

/// <summary>The repositories the dashboard service works through.</summary>
public interface ICVUnitOfWork
{
    IBrivelinDashboardRepository BrivelinDashboard { get; }
}

public interface IBrivelinDashboardRepository
{
    Task<BrivelinDashboardDto> GetDashboardAsync(string reference, int? dashboardId, string? authUser, string? authUserId, int roleId, Dictionary<string, string> requestMarkers, bool draft = false, CancellationToken ct = default);
    Task<string> GetMenuJsonAsync(int? parentId, bool? activeOnly, int? depth, CancellationToken ct = default);
    Task<BrivelinEditorSchemaDto> GetSchemaAsync(int id, CancellationToken ct = default);
    Task<BrivelinSaveResult> SaveAsync(BrivelinSaveRequest req, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<BrivelinItemDataResponse> GetPreviewDataAsync(BrivelinPreviewDataRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default);
    Task<List<BrivelinClassOption>> GetClassOptionsAsync(CancellationToken ct = default);
    Task<List<BrivelinCollectionOption>> GetClassCollectionsAsync(int classId, CancellationToken ct = default);
    Task<BrivelinCollectionRef?> GetCollectionRefAsync(int collectionId, CancellationToken ct = default);
    Task<BrivelinDraftSaveResult> SaveDraftAsync(int id, BrivelinDraftSaveRequest req, string? savedBy, CancellationToken ct = default);
    Task DiscardDraftAsync(int id, CancellationToken ct = default);
    Task<BrivelinDraftReview> ReviewDraftAsync(int id, Dictionary<string, string> testMarkers, string? authUser, string? authUserId, int roleId, CancellationToken ct = default);
    Task<BrivelinPublishResult> PublishDraftAsync(int id, BrivelinPublishRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default);
    Task<List<BrivelinVersionDto>> GetVersionsAsync(int id, CancellationToken ct = default);
    Task<BrivelinDraftSaveResult> RestoreVersionAsync(int id, int versionId, string? savedBy, CancellationToken ct = default);
    Task<BrivelinItemDataResponse> GetItemDataAsync(int dashboardId, string itemUuid, Dictionary<string, string> markers, string? authUser, string? authUserId, int roleId, bool draft, CancellationToken ct = default);
}
