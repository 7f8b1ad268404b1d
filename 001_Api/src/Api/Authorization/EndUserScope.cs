/*
 * Decides whether a caller is an end user, by comparing the role id read from the caller's claims
 * with Roles.EndUser. Callers use it to limit end users to their own items and to the actions
 * marked [EndUserAllowed].
 */
using System.Security.Claims;
using API.Extensions;

namespace API.Authorization;

/// <summary>End users see only their own items and reach only [EndUserAllowed] actions.</summary>
public static class EndUserScope
{
    public static bool Applies(ClaimsPrincipal user) => user.GetRoleId() == Roles.EndUser;
}
