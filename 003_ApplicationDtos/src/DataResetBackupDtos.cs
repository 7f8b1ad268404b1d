/*
 * Shapes of the data reset and backup actions: the saved set a restore reads from, table row
 * counts, what a clear would remove and what it removed, the backup status, and the outcome of a
 * backup or restore.
 */
namespace Application.Dtos;

/// <summary>The saved set a restore reads from.</summary>
public enum DataBackupSource
{
    Backups,
    BeforeRestore
}

/// <summary>One data table and how many rows it holds.</summary>
public sealed class DataTableCountDto
{
    public string Table { get; set; } = "";
    public long Rows { get; set; }
}

/// <summary>What a clear would remove.</summary>
public sealed class DataResetImpactDto
{
    public List<DataTableCountDto> Tables { get; set; } = new();
    public long TotalRows { get; set; }
}

/// <summary>What a clear removed, and who ran it.</summary>
public sealed class DataResetResultDto
{
    public List<DataTableCountDto> Tables { get; set; } = new();
    public long TotalRows { get; set; }
    public string ClearedBy { get; set; } = "";
    public DateTime ClearedUtc { get; set; }
}

/// <summary>When the last backup was taken and by whom.</summary>
public sealed class DataBackupStatusDto
{
    public DateTime? LastBackupUtc { get; set; }
    public string? LastBackupBy { get; set; }
    public long LastBackupRows { get; set; }
    public bool HasBeforeRestore { get; set; }
    public DateTime? LastRestoreUtc { get; set; }
    public string? LastRestoreBy { get; set; }
}

/// <summary>The outcome of a backup or restore.</summary>
public sealed class DataBackupResultDto
{
    public string Source { get; set; } = "";
    public List<DataTableCountDto> Tables { get; set; } = new();
    public long TotalRows { get; set; }
    public string By { get; set; } = "";
    public DateTime Utc { get; set; }
}
