/*
 * Reads the backup status, writes a backup and restores from a chosen saved set; each change
 * carries the acting user's name.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Writes, reports and restores data backups, as DataBackupController calls it.</summary>
public interface IDataBackupService
{
    Task<DataBackupStatusDto> GetStatusAsync(CancellationToken ct);
    Task<DataBackupResultDto> BackupAsync(string userName, CancellationToken ct);
    Task<DataBackupResultDto> RestoreAsync(DataBackupSource source, string userName, CancellationToken ct);
}
