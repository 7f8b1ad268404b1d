/*
 * Names the role ids that the roleId claim carries: 1 admin, 2 editor, 3 viewer and 4 end user.
 */
namespace API.Authorization;

/// <summary>The role ids that the roleId claim carries.</summary>
public static class Roles
{
    public const int Admin = 1;
    public const int Editor = 2;
    public const int Viewer = 3;
    public const int EndUser = 4;
}
