/*
 * Returns the current display currency from the currency service as a 200 answer, taking no input
 * beyond the cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Api.Filters;
using API.Authorization;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

/// <summary>
/// The display currency, readable by every signed-in client including end users.
/// </summary>
[ApiController]
[Route("currency")]
[Authorize]
public sealed class CurrencyController : ControllerBase
{
    private readonly ICurrencyService _svc;

    public CurrencyController(ICurrencyService svc) => _svc = svc;

    /// <summary>
    /// EndUserAllowed is applied to this one action, which is the only action in the class.
    /// </summary>
    [EndUserAllowed]
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct = default)
        => Ok(await _svc.GetCurrentAsync(ct));
}
