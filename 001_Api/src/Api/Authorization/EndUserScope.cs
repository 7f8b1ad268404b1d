using System.Security.Claims;
using API.Extensions;

namespace API.Authorization;

/// <summary>End users see only their own items and reach only [EndUserAllowed] actions.</summary>
public static class EndUserScope
{
    public static bool Applies(ClaimsPrincipal user) => user.GetRoleId() == Roles.EndUser;
}
