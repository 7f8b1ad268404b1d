/*
 * Declares the [EndUserAllowed] marker for the actions end users may call, and the global
 * authorization filter that forbids (403) an end user's call to any action not carrying it.
 */
using API.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Api.Filters;

/// <summary>Marks an action that end users may call.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class EndUserAllowedAttribute : Attribute
{
}

/// <summary>Global filter: an end user calling an action without [EndUserAllowed] gets 403.</summary>
public sealed class EndUserGateFilter : IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (EndUserScope.Applies(context.HttpContext.User)
            && !context.ActionDescriptor.EndpointMetadata.OfType<EndUserAllowedAttribute>().Any())
            context.Result = new ForbidResult();
    }
}
