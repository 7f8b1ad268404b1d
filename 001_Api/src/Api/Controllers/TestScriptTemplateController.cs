/*
 * Exposes HTTP endpoints that read, save, delete, duplicate, publish and revert test script
 * templates and manage their attachments, each handler forwarding to the injected template
 * service. Reading a template needs only an authenticated caller, while every other action also
 * requires the "RequireEditor" policy. Duplicate, publish and revert treat a returned id of zero
 * or less as failure and answer 400 with that id echoed back; otherwise they return the new id in
 * a workflow response. Attachment uploads get a default table and a cleared item id before being
 * passed on with the caller's identity.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using API.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("test-script-template")]
[Authorize]
public sealed class TestScriptTemplateController : ControllerBase
{
    private readonly ITestScriptTemplateService _svc;
    
    public TestScriptTemplateController(ITestScriptTemplateService svc)
    {
        _svc = svc;
    }

    private string GetAuthUser() => User.GetAuthUser();
    
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken ct = default)
    {
        var dto = await _svc.GetAsync(id, ct);

        // A null result from the service means no template has that id, so the caller gets 404
        // rather than an empty 200.
        if (dto is null)
            return NotFound();

        return Ok(dto);
    }
    
    [HttpPost]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> Save(
        [FromBody] TestScriptTemplateSaveRequest req,
        CancellationToken ct = default)
    {
        var newId = await _svc.SaveAsync(req, ct);
        // The id is wrapped in an anonymous object, so the JSON is shaped as {"id": n}, unlike the
        // workflow endpoints below, which use TestScriptWorkflowResponse.
        return Ok(new { id = newId });
    }
    
    [HttpDelete("{id:int}")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct = default)
    {
        await _svc.DeleteAsync(id, ct);
        return NoContent();
    }
    
    [HttpPost("{id:int}/duplicate")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> Duplicate(int id, CancellationToken ct = default)
    {
        var newId = await _svc.DuplicateAsync(id, ct);

        // The service signals failure with an id of 0 or less; that value is echoed in the 400
        // body so the client can see which one came back.
        if (newId <= 0)
            return BadRequest(new { error = "Duplicate failed", newId });

        return Ok(new TestScriptWorkflowResponse { NewId = newId });
    }

    [HttpPost("{id:int}/publish")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> Publish(int id, CancellationToken ct = default)
    {
        var newId = await _svc.PublishAsync(id, ct);

        if (newId <= 0)
            return BadRequest(new { error = "Publish failed", newId });

        return Ok(new TestScriptWorkflowResponse { NewId = newId });
    }

    [HttpPost("published/{publishedId:int}/revert")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> Revert(int publishedId, CancellationToken ct = default)
    {
        var newId = await _svc.RevertAsync(publishedId, ct);

        if (newId <= 0)
            return BadRequest(new { error = "Revert failed", newId });

        return Ok(new TestScriptWorkflowResponse { NewId = newId });
    }

    [HttpDelete("published/{publishedId:int}")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> DeletePublished(
        int publishedId,
        [FromQuery] bool scriptOnly = false,
        CancellationToken ct = default)
    {
        // scriptOnly comes from the query string, defaults to false when absent, and is passed to
        // the service unchanged.
        await _svc.DeletePublishedAsync(publishedId, scriptOnly, ct);
        return NoContent();
    }
    
    [HttpPost("attachment")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> UploadAttachment(
        [FromBody] TestScriptAttachmentUploadRequest req,
        CancellationToken ct = default)
    {
        // A null or empty table falls back to the task table, so clients may omit it.
        if (string.IsNullOrEmpty(req.Table))
            req.Table = "BRIVELIN_TestScriptTask";

        // The item id is always cleared, whatever the client sent, so the upload is never tied to
        // an item named in the request body.
        req.ItemId = null;

        // The uploader is taken from the authenticated user's claims, not from the request body.
        var id = await _svc.UploadAttachmentAsync(req, GetAuthUser(), ct);

        return Ok(new TestScriptAttachmentUploadResponse { Id = id });
    }

    [HttpDelete("attachment/{fileId:int}")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> DeleteAttachment(int fileId, CancellationToken ct = default)
    {
        await _svc.DeleteAttachmentAsync(fileId, ct);
        return NoContent();
    }
}
