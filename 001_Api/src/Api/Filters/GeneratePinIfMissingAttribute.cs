/*
 * An action filter for requests that arrive without an X-Pin header: it draws a random pin from 1
 * to 999999, stores it through PinAccessor for the action, and returns it in the X-Pin response
 * header so the client can send it again. Requests that carry the header are left as they are.
 */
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
