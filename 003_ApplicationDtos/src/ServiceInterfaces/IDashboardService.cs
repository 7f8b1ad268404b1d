/*
 * Service interfaces for dashboards: reading a dashboard and one item's data, changing its flags
 * and roles, creating and reading snapshots, and managing its recipients; and the task monitor's
 * list of a user's reports.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IDashboardService
{
    Task<DashboardDto?> GetDashboardAsync(string? reference, int? id, string authUser, string context, CancellationToken ct = default);
    Task<DashboardItemDataResponse> GetItemDataAsync(string dashboardItemId, Dictionary<string, string> markers, string authUser, int roleId, string pin, CancellationToken ct = default);
    Task UpdateBitAsync(int id, string field, bool state, CancellationToken ct = default);
    Task UpdateRolesAsync(int id, string roles, CancellationToken ct = default);
    Task<int> CreateSnapshotAsync(string dashRef, string name, string data, string authUserId, CancellationToken ct = default);
    Task<DashboardSnapshotDto?> GetSnapshotAsync(int id, CancellationToken ct = default);
    Task<List<DashboardRecipientDto>> GetRecipientsAsync(string dashRef, CancellationToken ct = default);
    Task AddRecipientAsync(string dashRef, string userId, CancellationToken ct = default);
    Task RemoveRecipientAsync(string dashRef, string userId, CancellationToken ct = default);
}

public interface ITaskMonitorService
{
    Task<List<TaskReportDto>> GetReportsAsync(string userId, CancellationToken ct = default);
}
