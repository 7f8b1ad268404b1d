/*
 * Dashboards as the dashboard page reads them: the dashboard and its items, one item's data, the
 * admin flags and roles, snapshots and recipients; and the task monitor's list of a user's
 * reports, which are the snapshots that user made.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;
using Persistence.Repository;

namespace Service.Services;

/// <summary>
/// Reads and changes dashboards kept in brivelin_dashboard, whose items live inside each
/// dashboard's JSON rather than in a table of their own, along with the snapshot and recipient
/// tables. Each method opens its own connection and runs one or two statements. Item lookups share
/// EditorItems, which unpacks the Items array of each dashboard's JSON. GetItemDataAsync finds an
/// item by its Uuid across all dashboards and runs the query saved with it, with markers and the
/// caller's user, role and pin as parameters. A user's task monitor reports are the ids of the
/// snapshots that user created.
/// </summary>
public sealed class DashboardService : IDashboardService, ITaskMonitorService
{
    /// <summary>
    /// The items as the editor saves them: in each dashboard d's JSON "Items" (e), named by their
    /// Uuid, with a Title, a Query and the MoneyColumns to convert; a blank JSON holds none.
    /// </summary>
    private const string EditorItems =
        "brivelin_dashboard d CROSS JOIN LATERAL jsonb_array_elements(coalesce(nullif(btrim(d.json), '')::jsonb -> 'Items', '[]')) e";

    private readonly PgConnectionFactory _pg;

    public DashboardService(PgConnectionFactory pg) => _pg = pg;

    public async Task<DashboardDto?> GetDashboardAsync(string? reference, int? id, string authUser, string context, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // A given id wins; otherwise the reference is matched case-insensitively through citext,
        // and with both null no row matches. Text columns are coalesced to "", so only Bits can be
        // null.
        var dashboard = await conn.QueryFirstOrDefaultAsync<DashboardDto>(new CommandDefinition("""
SELECT brivelin_dashboardid AS "Id", coalesce(title, '') AS "Title", coalesce(reference::text, '') AS "Reference",
       coalesce("type", '') AS "Type", coalesce(description, '') AS "Description", coalesce(json, '') AS "Json",
       coalesce("role", '') AS "Role", bits::text AS "Bits"
FROM brivelin_dashboard WHERE (@id IS NOT NULL AND brivelin_dashboardid = @id) OR (@id IS NULL AND reference = @reference::citext)
""", new { id, reference }, cancellationToken: ct));
        // For an unknown dashboard, items are not queried.
        if (dashboard is null) return null;
        // Item ids come from each JSON element's Uuid, and an element without one gives a null Id.
        dashboard.Items = (await conn.QueryAsync<DashboardItemDto>(new CommandDefinition($"""
            SELECT e->>'Uuid' AS "Id", coalesce(e->>'Title', '') AS "Title"
            FROM {EditorItems} WHERE d.brivelin_dashboardid = @Id
            """, new { dashboard.Id }, cancellationToken: ct))).AsList();
        return dashboard;
    }

    /// <summary>Runs the item's stored query with the markers, user, role and pin as parameters.</summary>
    public async Task<DashboardItemDataResponse> GetItemDataAsync(string dashboardItemId, Dictionary<string, string> markers, string authUser, int roleId, string pin, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The item is looked up by Uuid across all dashboards, and the first match is used. A
        // missing MoneyColumns entry gives an empty array.
        var item = await conn.QueryFirstOrDefaultAsync<(string Query, string[] MoneyColumns)>(new CommandDefinition($"""
            SELECT e->>'Query', ARRAY(SELECT jsonb_array_elements_text(coalesce(e->'MoneyColumns', '[]')))
            FROM {EditorItems} WHERE e->>'Uuid' = @dashboardItemId
            """, new { dashboardItemId }, cancellationToken: ct));
        // No matching row leaves the default tuple, whose Query is null; an item saved without a
        // Query is reported the same way.
        if (item.Query is null) throw new KeyNotFoundException($"There is no dashboard item {dashboardItemId}.");
        var args = new DynamicParameters();
        // Null markers are allowed, and a leading @ is removed so that "@From" and "From" bind the
        // same parameter.
        foreach (var (name, value) in markers ?? new()) args.Add(name.TrimStart('@'), value);
        // These are added after the markers, so a marker named AuthUser, RoleId or Pin is replaced
        // by the caller's value.
        args.Add("AuthUser", authUser);
        args.Add("RoleId", roleId);
        args.Add("Pin", pin);
        var rows = await conn.QueryAsync(new CommandDefinition(item.Query, args, cancellationToken: ct));
        return new DashboardItemDataResponse
        {
            Rows = rows.Select(r => new Dictionary<string, object?>((IDictionary<string, object?>)r)).ToList(),
            MoneyColumns = item.MoneyColumns.ToList()
        };
    }

    public async Task UpdateBitAsync(int id, string field, bool state, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Merges one key into the bits JSON object and sets it to a boolean, keeping the other
        // keys.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE brivelin_dashboard SET bits = bits || jsonb_build_object(@field, @state) WHERE brivelin_dashboardid = @id",
            new { id, field, state }, cancellationToken: ct));
    }

    public async Task UpdateRolesAsync(int id, string roles, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE brivelin_dashboard SET \"role\" = @roles WHERE brivelin_dashboardid = @id", new { id, roles }, cancellationToken: ct));
    }

    public async Task<int> CreateSnapshotAsync(string dashRef, string name, string data, string authUserId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Returns the id of the new snapshot.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO dashboard_snapshot (dashref, name, data, createdby) VALUES (@dashRef, @name, @data, @authUserId) RETURNING id",
            new { dashRef, name, data, authUserId }, cancellationToken: ct));
    }

    public async Task<DashboardSnapshotDto?> GetSnapshotAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<DashboardSnapshotDto>(new CommandDefinition("""
SELECT id AS "Id", dashref AS "DashRef", name AS "Name", data AS "Data", createdby AS "CreatedBy", createdat AS "CreatedAt"
FROM dashboard_snapshot WHERE id = @id
""", new { id }, cancellationToken: ct));
    }

    public async Task<List<TaskReportDto>> GetReportsAsync(string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Only the ids of the user's snapshots are returned, oldest id first.
        return (await conn.QueryAsync<TaskReportDto>(new CommandDefinition(
            "SELECT id AS \"Id\" FROM dashboard_snapshot WHERE createdby = @userId ORDER BY id", new { userId }, cancellationToken: ct))).AsList();
    }

    public async Task<List<DashboardRecipientDto>> GetRecipientsAsync(string dashRef, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Recipients without a matching users row are dropped by the join; the rest are ordered by
        // user name.
        return (await conn.QueryAsync<DashboardRecipientDto>(new CommandDefinition("""
SELECT u.userid AS "UserId", u.username AS "UserName", u.email AS "Email"
FROM dashboard_recipient r JOIN users u ON u.userid = r.userid WHERE r.dashref = @dashRef ORDER BY u.username
""", new { dashRef }, cancellationToken: ct))).AsList();
    }

    public async Task AddRecipientAsync(string dashRef, string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // A conflicting row is ignored instead of raising an error, so adding a recipient twice
        // has no further effect.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO dashboard_recipient (dashref, userid) VALUES (@dashRef, @userId) ON CONFLICT DO NOTHING",
            new { dashRef, userId }, cancellationToken: ct));
    }

    public async Task RemoveRecipientAsync(string dashRef, string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Removing a pair that is not there changes nothing.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM dashboard_recipient WHERE dashref = @dashRef AND userid = @userId", new { dashRef, userId }, cancellationToken: ct));
    }
}
