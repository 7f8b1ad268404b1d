/*
 * Reads the caller's name, user id and role id from the token's claims. A missing claim gives an
 * empty string, or role 0.
 */
using System.Security.Claims;

namespace API.Extensions;

public static class ClaimsPrincipalExtensions
{
    public const string NameClaim = "name";
    public const string UserIdClaim = "userId";
    public const string RoleIdClaim = "roleId";

    public static string GetAuthUser(this ClaimsPrincipal user) =>
        user.FindFirst(NameClaim)?.Value ?? "";

    public static string GetAuthUserId(this ClaimsPrincipal user) =>
        user.FindFirst(UserIdClaim)?.Value ?? "";

    public static int GetRoleId(this ClaimsPrincipal user) =>
        int.TryParse(user.FindFirst(RoleIdClaim)?.Value, out var id) ? id : 0;
}
