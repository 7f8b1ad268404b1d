/*
 * Lets admins read the backup status, write a backup and restore one. A restore must carry the
 * confirmation word and may name the saved set to restore from. Backup and restore both go through
 * Run, which wraps the service's result in 200 and turns an InvalidOperationException from the
 * service into 409 with its message. Each change also passes the acting user's name to the
 * service, or an empty string when there is none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

/// <summary>
/// Backs up and restores the data. Admin-only; restore also requires the
/// confirmation text sent in the request body.
/// </summary>
[ApiController]
[Route("settings/backup")]
[Authorize(Policy = "RequireAdmin")]
public sealed class DataBackupController : ControllerBase
{
    private readonly IDataBackupService _backup;

    public DataBackupController(IDataBackupService backup) => _backup = backup;

    /// <summary>The current backup status.</summary>
    [HttpGet]
    public async Task<IActionResult> Status(CancellationToken ct)
        => Ok(await _backup.GetStatusAsync(ct));

    /// <summary>Writes a backup.</summary>
    [HttpPost]
    public Task<IActionResult> Backup(CancellationToken ct)
        => Run(() => _backup.BackupAsync(User.Identity?.Name ?? "", ct));

    /// <summary>Restores a saved backup. Confirm = "RESTORE".</summary>
    [HttpPost("restore")]
    public Task<IActionResult> Restore([FromBody] DataRestoreRequest req, CancellationToken ct)
    {
        // The value is trimmed and compared ignoring case, so " restore " passes. A missing body
        // or missing Confirm fails here, which also means req is non-null on the lines below.
        if (!string.Equals(req?.Confirm?.Trim(), "RESTORE", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<IActionResult>(
                BadRequest(new { error = "Type RESTORE to confirm." }));

        // Only "beforeRestore", in any casing, selects BeforeRestore; null, empty or any other
        // value falls back to Backups.
        var source = string.Equals(req.Source, "beforeRestore", StringComparison.OrdinalIgnoreCase)
            ? DataBackupSource.BeforeRestore
            : DataBackupSource.Backups;

        return Run(() => _backup.RestoreAsync(source, User.Identity?.Name ?? "", ct));
    }

    /// <summary>
    /// Exceptions other than InvalidOperationException are not caught here and propagate.
    /// </summary>
    private async Task<IActionResult> Run<T>(Func<Task<T>> action)
    {
        try
        {
            return Ok(await action());
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message });
        }
    }
}

/// <summary>
/// The body of a restore request. Both properties may be null, and Restore checks them.
/// </summary>
public sealed class DataRestoreRequest
{
    public string? Confirm { get; set; }

    /// <summary>backups (default) or beforeRestore.</summary>
    public string? Source { get; set; }
}
