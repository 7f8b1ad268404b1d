/*
 * Lets admins preview what clearing would remove and then clear the data. Both actions call the
 * reset service and turn an InvalidOperationException from it into 409 carrying its message, so
 * even the preview can answer with a conflict. The clearing call also passes the acting user's
 * name, or an empty string when there is none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

/// <summary>
/// Clears the application data. Admin-only, and requires the
/// confirmation text sent in the request body.
/// </summary>
[ApiController]
[Route("settings/clear-data")]
[Authorize(Policy = "RequireAdmin")]
public sealed class DataResetController : ControllerBase
{
    private readonly IDataResetService _reset;

    public DataResetController(IDataResetService reset) => _reset = reset;

    /// <summary>What a reset would remove, without changing anything.</summary>
    [HttpGet]
    public async Task<IActionResult> Impact(CancellationToken ct)
    {
        try
        {
            // This is a read-only preview; only InvalidOperationException is caught, and every
            // other exception propagates.
            return Ok(await _reset.GetImpactAsync(ct));
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message });
        }
    }

    /// <summary>Removes the data now.</summary>
    [HttpPost]
    public async Task<IActionResult> Reset(
        [FromBody] DataResetRequest req,
        CancellationToken ct)
    {
        // The client must type the word back — a stray click cannot do this.
        if (!string.Equals(req?.Confirm?.Trim(), "CLEAR", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { error = "Type CLEAR to confirm." });

        try
        {
            // This is reached only after the confirmation passes. Trimming and the
            // case-insensitive comparison mean " clear " is accepted, and a missing body is
            // refused with 400 by the check above.
            var result = await _reset.ResetAsync(User.Identity?.Name ?? "", ct);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message });
        }
    }
}

/// <summary>
/// The body of a clear request. Confirm may be null, and Reset treats that as a failed
/// confirmation.
/// </summary>
public sealed class DataResetRequest
{
    public string? Confirm { get; set; }
}
