/*
 * Serves dashboards and their parts: the dashboard itself, the data for one dashboard item, admin
 * switches for flags and roles, saved snapshots, and a dashboard's recipients. Reads need any
 * signed-in user, changing flags, roles and recipients needs RequireAdmin, and creating a snapshot
 * needs RequireEditor. Item data combines the caller's name, the caller's role and a pin taken
 * either from PinAccessor or from the X-Pin header. When end-user scope applies, snapshot reads
 * are limited to the caller's own reports as listed by the task monitor service.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Api.Filters;
using API.Authorization;
using API.Extensions;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("[controller]")]
[Authorize]
[GeneratePinIfMissing]
public sealed class DashboardController : ControllerBase
{
    private readonly IDashboardService _svc;
    public DashboardController(IDashboardService svc) => _svc = svc;

    /// <summary>
    /// GetAuthUser and GetAuthUserId call different claim helpers. The dashboard and item-data
    /// calls pass the first, while snapshot creation and the end-user report check pass the second.
    /// </summary>
    private string GetAuthUser() => User.GetAuthUser();
    private string GetAuthUserId() => User.GetAuthUserId();
    private int GetRoleId() => User.GetRoleId();

    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] string? @ref,
        [FromQuery] int? id,
        [FromQuery] string context = "",
        CancellationToken ct = default)
    {
        var authUser = GetAuthUser();
        var dashboard = await _svc.GetDashboardAsync(@ref, id, authUser, context, ct);
        // A null from the service becomes 404 rather than an empty 200 body.
        if (dashboard == null) return NotFound();
        return Ok(dashboard);
    }

    [HttpPost("itemdata")]
    [ConvertMoney]
    public async Task<ActionResult<DashboardItemDataResponse>> ItemData(
        [FromBody] DashboardItemDataRequest req,
        CancellationToken ct = default)
    {
        var authUser = GetAuthUser();
        var roleId = GetRoleId();

        var resolvedPin = PinAccessor.GetResolvedPin(HttpContext);
        // The pin from PinAccessor is used when it is positive; otherwise the X-Pin header is
        // used, and with neither the service gets an empty string. Example: a resolved pin of 42
        // gives "42"; a resolved 0 with header 7 gives "7"; a resolved 0 with no header gives "".
        var pinHeader = resolvedPin > 0
            ? resolvedPin.ToString()
            : Request.Headers.TryGetValue("X-Pin", out var pinVal) ? pinVal.ToString() : "";

        var result = await _svc.GetItemDataAsync(
            req.DashboardItemId, req.Markers, authUser, roleId, pinHeader, ct);
        return Ok(result);
    }

    [HttpPatch("{id:int}/bit")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> UpdateBit(
        int id,
        [FromBody] DashboardBitRequest req,
        CancellationToken ct = default)
    {
        await _svc.UpdateBitAsync(id, req.Field, req.State, ct);
        return NoContent();
    }

    [HttpPatch("{id:int}/roles")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> UpdateRoles(
        int id,
        [FromBody] DashboardRolesRequest req,
        CancellationToken ct = default)
    {
        await _svc.UpdateRolesAsync(id, req.Roles, ct);
        return NoContent();
    }

    [HttpPost("snapshot")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<ActionResult<DashboardSnapshotCreateResponse>> CreateSnapshot(
        [FromBody] DashboardSnapshotCreateRequest req,
        CancellationToken ct = default)
    {
        // A blank dashRef gets 400 before any user lookup, and a blank user ID after that gets
        // 401. A null Name or Data is sent as an empty string.
        if (string.IsNullOrWhiteSpace(req.DashRef))
            return BadRequest("dashRef is required");

        var authUserId = GetAuthUserId();
        if (string.IsNullOrWhiteSpace(authUserId))
            return Unauthorized();

        var id = await _svc.CreateSnapshotAsync(req.DashRef, req.Name ?? "", req.Data ?? "", authUserId, ct);
        return Ok(new DashboardSnapshotCreateResponse { Id = id });
    }

    [EndUserAllowed]
    [HttpGet("snapshot/{id:int}")]
    public async Task<ActionResult<DashboardSnapshotDto>> GetSnapshot(
        int id,
        [FromServices] ITaskMonitorService tasks,
        CancellationToken ct = default)
    {
        // A PDF request belongs to the end user who asked for it. Without this an
        // end user could walk the IDs and read somebody else's report.
        if (EndUserScope.Applies(User))
        {
            // Only IDs are compared, so a snapshot outside the caller's reports gets the same 404
            // as a missing one and the answer does not show whether it exists. Callers outside
            // end-user scope skip this lookup entirely.
            var mine = await tasks.GetReportsAsync(GetAuthUserId(), ct);
            if (!mine.Any(r => r.Id == id))
                return NotFound();
        }

        var snapshot = await _svc.GetSnapshotAsync(id, ct);
        if (snapshot == null) return NotFound();
        return Ok(snapshot);
    }

    [HttpGet("{dashRef}/recipients")]
    public async Task<ActionResult<List<DashboardRecipientDto>>> GetRecipients(
        string dashRef,
        CancellationToken ct = default)
    {
        // No policy beyond the class-level sign-in is set here, so any signed-in user can list
        // recipients, while adding and removing them need RequireAdmin.
        var list = await _svc.GetRecipientsAsync(dashRef, ct);
        return Ok(list);
    }

    [HttpPost("{dashRef}/recipients")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> AddRecipient(
        string dashRef,
        [FromBody] DashboardRecipientAddRequest req,
        CancellationToken ct = default)
    {
        // A blank user ID is refused with 400 before the service is called.
        if (string.IsNullOrWhiteSpace(req.UserId))
            return BadRequest("userId is required");
        await _svc.AddRecipientAsync(dashRef, req.UserId, ct);
        return NoContent();
    }

    [HttpDelete("{dashRef}/recipients/{userId}")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> RemoveRecipient(
        string dashRef,
        string userId,
        CancellationToken ct = default)
    {
        // The controller returns 204 whenever the service call completes.
        await _svc.RemoveRecipientAsync(dashRef, userId, ct);
        return NoContent();
    }
}
