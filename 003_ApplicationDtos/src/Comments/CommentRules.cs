/*
 * Decides who may read and start comment threads. Threads exist only on the tables listed in
 * Tables, matched without regard to case. Admins, editors and viewers may read them, only admins
 * and editors may start one, and end users may do neither.
 */
using API.Authorization;

namespace Application.Comments;

/// <summary>
/// Who may read and start comment threads, by table and role id (1 admin, 2 editor, 3 viewer,
/// 4 end user). Threads live on the tables listed here; end users read none.
/// </summary>
public static class CommentRules
{
    public static readonly IReadOnlyList<string> Tables = new[] { "Application", "AppGroup", "Asset", "User", "A_Collection" };

    public static bool CanRead(string? table, int roleId)
        => IsCommentTable(table) && roleId is >= Roles.Admin and <= Roles.Viewer;

    public static bool CanAdd(string? table, int roleId)
        => IsCommentTable(table) && roleId is Roles.Admin or Roles.Editor;

    private static bool IsCommentTable(string? table)
        => Tables.Contains(table ?? "", StringComparer.OrdinalIgnoreCase);
}
