/*
 * Serves the collection editor's lookups in three steps: the list of types, the classes within one
 * type, and the collections for a type and class. Every action passes its work to the injected
 * service and returns the service's result as 200. Only the collection listing also passes the
 * caller's user ID and role ID, which are read from the claims each time the properties are used.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using API.Extensions;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("collection-editor")]
[Authorize]
public sealed class CollectionEditorController : ControllerBase
{
    private readonly ICollectionEditorService _svc;

    public CollectionEditorController(ICollectionEditorService svc) => _svc = svc;

    private string AuthUser => GetAuthUser();
    private int RoleId => GetRoleId();

    [HttpGet("types")]
    public async Task<IActionResult> GetTypes(CancellationToken ct)
        => Ok(await _svc.GetTypesAsync(ct));

    [HttpGet("classes")]
    public async Task<IActionResult> GetClasses([FromQuery] string type, CancellationToken ct)
    {
        // A blank type gives an empty list with 200 rather than an error, while GetCollections
        // answers a blank type with 400.
        if (string.IsNullOrWhiteSpace(type)) return Ok(Array.Empty<object>());
        return Ok(await _svc.GetClassesAsync(type.Trim(), ct));
    }

    [HttpGet]
    public async Task<IActionResult> GetCollections(
        [FromQuery] string type = "",
        [FromQuery] int classId = 0,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(type))
            return BadRequest("type is required");
        // The type is trimmed before use, and classId is 0 when the query leaves it out.
        var response = await _svc.GetCollectionsAsync(type.Trim(), classId, AuthUser, RoleId, ct);
        return Ok(response);
    }

    private string GetAuthUser() => User.GetAuthUserId();
    private int GetRoleId() => User.GetRoleId();
}
