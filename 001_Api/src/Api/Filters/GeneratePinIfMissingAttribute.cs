using System.Security.Cryptography;
using API.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Api.Filters;

/// <summary>
/// A request without an X-Pin header gets a new random pin, kept for PinAccessor and sent back in
/// the X-Pin response header so the client can reuse it.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class GeneratePinIfMissingAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var http = context.HttpContext;
        if (http.Request.Headers.ContainsKey("X-Pin")) return;
        var pin = RandomNumberGenerator.GetInt32(1, 1_000_000);
        PinAccessor.SetResolvedPin(http, pin);
        http.Response.Headers["X-Pin"] = pin.ToString();
    }
}
