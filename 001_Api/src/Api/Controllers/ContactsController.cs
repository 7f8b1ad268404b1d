/*
 * Lists, adds and removes the contacts attached to a reference and an ID, with every action behind
 * the RequireEditor policy. Each action passes the request to the contact service, adding the
 * caller's user ID for changes. The service's result is then mapped: success returns the contact
 * list with 200, and failure returns its error list with 400.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using API.Extensions;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("contacts")]
[Authorize(Policy = "RequireEditor")]
public sealed class ContactsController : ControllerBase
{
    private readonly IContactService _svc;
    public ContactsController(IContactService svc) => _svc = svc;

    /// <summary>The current contacts for a reference.</summary>
    [HttpGet]
    public async Task<ActionResult<ContactListDto>> List(
        [FromQuery(Name = "ref")] string reference,
        [FromQuery] string id,
        CancellationToken ct = default)
    {
        // Missing query values become empty strings, so the service never receives null and
        // decides itself whether blanks are errors.
        var result = await _svc.ListAsync(reference ?? "", id ?? "", ct);
        return result.Ok
            ? Ok(result.Value)
            : BadRequest(new { errors = result.Errors });
    }

    /// <summary>Adds a contact.</summary>
    [HttpPost]
    public async Task<ActionResult<ContactListDto>> Add(
        [FromBody] AddContactRequest req,
        CancellationToken ct = default)
    {
        var result = await _svc.AddAsync(req, User.GetAuthUserId(), ct);
        return result.Ok
            ? Ok(result.Value)
            : BadRequest(new { errors = result.Errors });
    }

    /// <summary>Removes one contact.</summary>
    [HttpDelete("{contactId:int}")]
    public async Task<ActionResult<ContactListDto>> Remove(
        int contactId,
        [FromQuery(Name = "ref")] string reference,
        [FromQuery] string id,
        CancellationToken ct = default)
    {
        // The int constraint on contactId means a non-numeric segment matches no route. Reference
        // and id are normalised as in List, and a success answer carries the list the service
        // returns.
        var result = await _svc.RemoveAsync(reference ?? "", id ?? "", contactId,
            User.GetAuthUserId(), ct);

        return result.Ok
            ? Ok(result.Value)
            : BadRequest(new { errors = result.Errors });
    }
}
