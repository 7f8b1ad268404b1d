/*
 * The tabs of a user profile over PostgreSQL: the user's computer, the manager chain, the
 * applications the user owns (contacts of type Owner), 'Data' and 'Tracker' properties, and
 * comments kept in the comments table under tablename 'User'.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;
using Persistence.Repository;

namespace Service.Services;

/// <summary>
/// Every method opens its own connection from the factory and disposes it on return, and passes the
/// user id as a Dapper parameter. Column aliases are quoted because PostgreSQL folds unquoted names
/// to lower case, so the quotes keep the DTO property casing.
/// </summary>
public sealed class UserTabService : IUserTabService
{
    private readonly PgConnectionFactory _pg;

    public UserTabService(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// A user with no row and a user whose computername is null both come back with an empty
    /// ComputerName, so the caller cannot tell them apart.
    /// </summary>
    public async Task<UserSystemDto> GetSystemAsync(string userId, string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        var name = await conn.QueryFirstOrDefaultAsync<string>(new CommandDefinition(
            "SELECT coalesce(computername, '') FROM users WHERE userid = @userId", new { userId }, cancellationToken: ct));
        return new UserSystemDto { UserId = userId, ComputerName = name ?? "" };
    }

    public async Task<UserManagerListDto> GetManagersAsync(string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The anchor row is the user's direct manager at depth 1, and each recursion follows that
        // row's manager. For example, U reports to M1 and M1 to M2, whose manager is null: the
        // rows are M1 at depth 1 and M2 at depth 2, after which the join finds nothing. The depth
        // < 20 cap ends a cyclic chain such as A→B→A after 20 rows. A user with no manager gives
        // an empty anchor and an empty list.
        var rows = await conn.QueryAsync<UserManagerDto>(new CommandDefinition("""
WITH RECURSIVE m AS (
    SELECT u.userid, u.username, u.manager, 1 AS depth FROM users u
    WHERE u.userid = (SELECT manager FROM users WHERE userid = @userId)
    UNION ALL
    SELECT u.userid, u.username, u.manager, m.depth + 1 FROM users u JOIN m ON u.userid = m.manager WHERE m.depth < 20)
SELECT userid AS "UserId", username AS "UserName" FROM m ORDER BY depth
""", new { userId }, cancellationToken: ct));
        return new UserManagerListDto { Managers = rows.AsList() };
    }

    public async Task<UserAppOwnershipDto> GetAppOwnershipAsync(string userId, int roleId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Only contacts rows marked as an Owner of an Application count, and a user who owns none
        // gets an empty list.
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT itemid FROM contacts WHERE itemtype = 'Application' AND contacttype = 'Owner' AND userid = @userId ORDER BY itemid",
            new { userId }, cancellationToken: ct));
        return new UserAppOwnershipDto { ApplicationIds = ids.AsList() };
    }

    public async Task<UserAttributesDto?> GetAttributesAsync(string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The count separates an unknown user (null) from a known user with no Data properties (an
        // empty list). GetTrackerAsync makes no such check and returns an empty list for both.
        if (await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT count(*) FROM users WHERE userid = @userId", new { userId }, cancellationToken: ct)) == 0)
            return null;
        return new UserAttributesDto { Properties = await PropertiesAsync(conn, userId, "Data", ct) };
    }

    public async Task<UserTrackerDto> GetTrackerAsync(string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return new UserTrackerDto { Entries = await PropertiesAsync(conn, userId, "Tracker", ct) };
    }

    /// <summary>
    /// This is shared by the attributes and tracker tabs, which differ only in the type filter. A
    /// null value or source becomes an empty string. Ordering by name and then value keeps repeated
    /// names in a stable order.
    /// </summary>
    private static async Task<List<ApplicationPropertyDto>> PropertiesAsync(Npgsql.NpgsqlConnection conn, string userId, string type, CancellationToken ct)
        => (await conn.QueryAsync<ApplicationPropertyDto>(new CommandDefinition("""
SELECT propertyname AS "PropertyName", coalesce(propertyvalue, '') AS "PropertyValue", coalesce("source", '') AS "Source"
FROM property WHERE itemtype = 'User' AND itemid = @userId AND "type" = @type ORDER BY propertyname, propertyvalue
""", new { userId, type }, cancellationToken: ct))).AsList();

    public async Task<UserCommentsDto> GetCommentsAsync(string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Newest comments come first, and commentid breaks ties between comments with the same
        // createdat.
        var rows = await conn.QueryAsync<UserCommentDto>(new CommandDefinition("""
SELECT commentid AS "CommentId", comment AS "Comment", createdby AS "CreatedBy", createdat AS "CreatedAt"
FROM comments WHERE tablename = 'User' AND recordid = @userId ORDER BY createdat DESC, commentid DESC
""", new { userId }, cancellationToken: ct));
        return new UserCommentsDto { Comments = rows.AsList() };
    }

    public async Task AddCommentAsync(string userId, string authUser, string comment, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The fixed tablename 'User' matches the filter in GetCommentsAsync, and the calling user
        // is stored as createdby.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO comments (tablename, recordid, comment, createdby) VALUES ('User', @userId, @comment, @authUser)",
            new { userId, comment, authUser }, cancellationToken: ct));
    }
}
