/*
 * Serves the tabs of a user profile (system, managers, app ownership, attributes, tracker and
 * comments), each a direct read from the user tab service wrapped in a 200 response. Any
 * authenticated caller can read most tabs, but reading comments needs "RequireEditor" and adding
 * one needs "RequireAdmin". The caller's identity and role id come from claims and are passed only
 * to the calls that take them.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Application.Dtos;
using Application.ServiceInterfaces;
using API.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;

namespace Api.Controllers;

[ApiController]
[Route("[controller]")]
[Authorize]
public sealed class UserTabController : ControllerBase
{
    private readonly IUserTabService _svc;

    public UserTabController(IUserTabService svc) => _svc = svc;

    private string GetAuthUser() => User.GetAuthUser();
    /// <summary>
    /// The role id is passed into the app ownership lookup, so that tab's content can depend on the
    /// caller's role rather than only on the user being viewed.
    /// </summary>
    private int GetRoleId() => User.GetRoleId();
    
    [HttpGet("{userId}/system")]
    public async Task<ActionResult<UserSystemDto>> GetSystem(
        string userId, CancellationToken ct = default)
        => Ok(await _svc.GetSystemAsync(userId, GetAuthUser(), ct));
    
    [HttpGet("{userId}/managers")]
    public async Task<ActionResult<UserManagerListDto>> GetManagers(
        string userId, CancellationToken ct = default)
        => Ok(await _svc.GetManagersAsync(userId, ct));
    
    [HttpGet("{userId}/app-ownership")]
    public async Task<ActionResult<UserAppOwnershipDto>> GetAppOwnership(
        string userId, CancellationToken ct = default)
        => Ok(await _svc.GetAppOwnershipAsync(userId, GetRoleId(), ct));
    
    /// <summary>
    /// A null attributes result is passed straight to Ok rather than turned into NotFound.
    /// </summary>
    [HttpGet("{userId}/attributes")]
    public async Task<ActionResult<UserAttributesDto?>> GetAttributes(
        string userId, CancellationToken ct = default)
        => Ok(await _svc.GetAttributesAsync(userId, ct));
    
    [HttpGet("{userId}/tracker")]
    public async Task<ActionResult<UserTrackerDto>> GetTracker(
        string userId, CancellationToken ct = default)
        => Ok(await _svc.GetTrackerAsync(userId, ct));
    
    [HttpGet("{userId}/comments")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<ActionResult<UserCommentsDto>> GetComments(
        string userId, CancellationToken ct = default)
        => Ok(await _svc.GetCommentsAsync(userId, ct));

    [HttpPost("{userId}/comments")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> AddComment(
        string userId, [FromBody] UserCommentCreateRequest? req, CancellationToken ct = default)
    {
        // A missing body and a blank or whitespace-only comment are both rejected before the
        // service is called.
        if (req is null || string.IsNullOrWhiteSpace(req.Comment))
            return BadRequest("comment is required.");

        // The author is the authenticated caller, never a value from the body; on success the
        // response is 204 with no content.
        await _svc.AddCommentAsync(userId, GetAuthUser(), req.Comment, ct);
        return NoContent();
    }
}
