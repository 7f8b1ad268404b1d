/*
 * Drives setup wizards step by step and reads and saves global properties, forwarding each request
 * to the wizard service. Wizard names, collective names and name lists are checked for blanks and
 * answered with 400 before the service is called, and names and collectives are trimmed first.
 * Starting a wizard and reading a step need only authentication, while advancing and every global
 * property endpoint require the "RequireAdmin" policy.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("wizard")]
[Authorize]
public sealed class WizardController : ControllerBase
{
    private readonly IWizardService _svc;

    public WizardController(IWizardService svc)
    {
        _svc = svc;
    }

    [HttpGet("start")]
    public async Task<IActionResult> Start([FromQuery] string wizard, [FromQuery] bool reset = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(wizard))
            return BadRequest("wizard is required");

        // reset defaults to false and is passed through, so the service decides whether a start
        // begins afresh; the name is trimmed so " setup " and "setup" reach it alike.
        var result = await _svc.GetStartAsync(wizard.Trim(), reset, ct);
        
        return Ok(result);
    }

    [HttpGet]
    public async Task<IActionResult> GetStep([FromQuery] string wizard, [FromQuery] int step, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(wizard))
            return BadRequest("wizard is required");

        // The step number is passed as received; only the wizard name is validated here.
        var result = await _svc.GetStepAsync(wizard.Trim(), step, ct);
        
        return Ok(result);
    }

    [HttpPost("advance")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> Advance([FromBody] WizardAdvanceRequest request, CancellationToken ct = default)
    {
        // Only the wizard name is checked; every other field of the request reaches the service as
        // sent.
        if (string.IsNullOrWhiteSpace(request.WizardName))
            return BadRequest("WizardName is required");

        var dto = await _svc.AdvanceAsync(request, ct);
        
        return Ok(dto);
    }

    [HttpGet("global-properties")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> GetGlobalProperties([FromQuery] string collective, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(collective))
            return BadRequest("collective is required");

        // The collective is trimmed before lookup, so surrounding spaces in the query do not
        // change which collective is read.
        var resp = await _svc.GetGlobalPropertiesAsync(collective.Trim(), ct);
        
        return Ok(resp);
    }

    [HttpGet("global-properties/collectives")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> GetGlobalPropertyCollectives(CancellationToken ct = default)
    {
        var list = await _svc.GetGlobalPropertyCollectivesAsync(ct);
        return Ok(list);
    }

    [HttpPost("global-properties")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> SaveGlobalProperties([FromBody] GlobalPropertiesSaveRequest request, CancellationToken ct = default)
    {
        // The response body is fixed and carries nothing from the service, so any failure has to
        // surface as an exception from the save.
        await _svc.SaveGlobalPropertiesAsync(request, ct);
        
        return Ok(new { success = true });
    }
    
    [HttpGet("global-properties-by-name")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> GetGlobalPropertiesByName([FromQuery] string names, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(names))
            return BadRequest("names is required");
        
        // Entries are trimmed and empties dropped, so " a, ,b " becomes ["a","b"]; a value of only
        // commas such as ",," passes the blank check above yet yields an empty array for the
        // service.
        var list = names.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        
        var resp = await _svc.GetGlobalPropertiesByNamesAsync(list, ct);
        
        return Ok(resp);
    }

    [HttpPost("global-properties-by-name")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> SaveGlobalPropertiesByName([FromBody] GlobalPropertiesByNameSaveRequest request, CancellationToken ct = default)
    {
        // As with the collective save, the reply is a fixed success body, whatever the service
        // did.
        await _svc.SaveGlobalPropertiesByNameAsync(request, ct);

        return Ok(new { success = true });
    }
}
