/*
 * Storage interfaces for Brivelin objects (get, save, delete and duplicate by id) and for the
 * settings page: the target OS setting, the dashboard list, duplicating and renaming a dashboard,
 * and creating a class.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IBrivelinObjectRepository
{
    Task<BrivelinObjectDto?> GetAsync(int id, CancellationToken ct = default);
    Task<int> SaveAsync(BrivelinObjectSaveRequest req, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<int> DuplicateAsync(int id, CancellationToken ct = default);
}

public interface ISettingsRepository
{
    Task<TargetOsSettingsDto> GetTargetOsAsync(CancellationToken ct = default);
    Task SetTargetOsAsync(int? osId, CancellationToken ct = default);
    Task<List<SettingsDashboardDto>> GetDashboardsAsync(CancellationToken ct = default);
    Task<DashboardDuplicateResultDto?> DuplicateDashboardAsync(int sourceId, DashboardDuplicateRequest req, CancellationToken ct = default);
    Task<DashboardRenameResultDto?> RenameDashboardAsync(int id, string title, CancellationToken ct = default);
    Task<ClassCreateResultDto> CreateClassAsync(ClassCreateRequest req, CancellationToken ct = default);
}
