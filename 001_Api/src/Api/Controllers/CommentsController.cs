/*
 * Reads comment threads and starts new ones on a record named by a table and a record ID. Each
 * action first checks CommentRules against the caller's role and returns 403 at once when it
 * refuses. Only after that check does the service call run inside Answer, which turns the
 * service's argument and missing-record exceptions into 400 and 404 answers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using API.Extensions;
using Application.ServiceInterfaces;
using Application.Comments;
using Application.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("comments")]
[Authorize]
public sealed class CommentsController : ControllerBase
{
    private readonly ICommentService _svc;

    public CommentsController(ICommentService svc) => _svc = svc;

    /// <summary>
    /// The discussion thread for one record.
    /// </summary>
    [HttpGet]
    public Task<IActionResult> Get(
        [FromQuery] string table,
        [FromQuery] string recordId,
        CancellationToken ct = default)
    {
        // The check runs before Answer, so a refusal comes back as a completed task and the
        // service is never called.
        if (!CommentRules.CanRead(table, User.GetRoleId()))
            return Task.FromResult<IActionResult>(Forbid());

        return Answer(async () => Ok(await _svc.GetCommentsAsync(table, recordId, ct)));
    }

    /// <summary>Starts a thread on a record. Editors and admins.</summary>
    [HttpPost]
    [Authorize(Policy = "RequireEditor")]
    public Task<IActionResult> Add(
        [FromBody] CommentAddRequest req,
        CancellationToken ct = default)
    {
        // The class needs any signed-in user, the RequireEditor policy narrows this action, and
        // CanAdd then decides per table.
        if (!CommentRules.CanAdd(req.Table, User.GetRoleId()))
            return Task.FromResult<IActionResult>(Forbid());

        return Answer(async () => Ok(
            await _svc.AddCommentAsync(req.Table, req.RecordId, req.Comment, User.GetAuthUser(), ct)));
    }

    /// <summary>
    /// Only exceptions thrown while awaiting the action are translated. ArgumentException and its
    /// subclasses, such as ArgumentNullException, become 400 carrying the message,
    /// KeyNotFoundException becomes 404 with a fixed text, and anything else propagates.
    /// </summary>
    private async Task<IActionResult> Answer(Func<Task<IActionResult>> action)
    {
        try
        {
            return await action();
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (KeyNotFoundException)
        {
            return NotFound(new { error = "That record no longer exists, so the comment was not saved." });
        }
    }
}
