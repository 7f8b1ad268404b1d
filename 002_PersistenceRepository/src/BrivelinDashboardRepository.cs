/*
 * Dashboards for the dashboard pages and their editor. A dashboard's JSON holds its items under
 * "Items", each with a "Uuid" and a "Query" whose @markers, @AuthUser, @AuthUserId and @RoleId are
 * passed as parameters. The editor works on a draft copy of the JSON; publishing a draft whose
 * items all run replaces the dashboard's JSON and keeps the old one as a version.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Application.Dtos;
using Application.UnitOfWorkInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Keeps the dashboards, their drafts and published versions, and the stored objects in PostgreSQL,
/// opening a new connection from the shared factory for each call. Dashboard reads go through
/// ReadAsync. Every item query, whether from a saved item, a preview or a draft review, goes
/// through RunAsync inside a read-only transaction. Publishing first runs the review, then in one
/// transaction stores the outgoing JSON as a version, copies the draft in and deletes the draft.
/// Restoring a version only writes the draft, so a restored version is published through the same
/// review. CVUnitOfWork builds one dashboard repository on the same connection factory.
/// </summary>
public sealed class CVUnitOfWork : ICVUnitOfWork
{
    public CVUnitOfWork(PgConnectionFactory pg) => BrivelinDashboard = new BrivelinDashboardRepository(pg);

    public IBrivelinDashboardRepository BrivelinDashboard { get; }
}

public sealed class BrivelinDashboardRepository : IBrivelinDashboardRepository
{
    /// <summary>
    /// The LEFT JOIN leaves DraftJson null when the dashboard has no draft, and the coalesces turn
    /// null columns into empty strings so that DashboardRow's non-null strings stay filled.
    /// </summary>
    private const string DashboardColumns = """
SELECT d.brivelin_dashboardid AS "Id", coalesce(d.title, '') AS "Title", coalesce(d.reference::text, '') AS "Reference",
       coalesce(d."type", '') AS "Type", coalesce(d.json, '') AS "Json", coalesce(d."role", '') AS "Role", r.json AS "DraftJson"
FROM brivelin_dashboard d LEFT JOIN brivelin_dashboarddraft r ON r.brivelin_dashboardid = d.brivelin_dashboardid
""";

    private readonly PgConnectionFactory _pg;

    public BrivelinDashboardRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>By id, else by reference; null when missing or when its roles leave out the caller's.</summary>
    public async Task<BrivelinDashboardDto> GetDashboardAsync(string reference, int? dashboardId, string? authUser, string? authUserId, int roleId, Dictionary<string, string> requestMarkers, bool draft = false, CancellationToken ct = default)
    {
        var row = await ReadAsync(dashboardId, reference, ct);
        // An empty Role lets every caller in; otherwise it is a comma list such as "1, 3", trimmed
        // per entry, so role 3 passes and role 4 gets null.
        if (row is null || (row.Role != "" && !row.Role.Split(',').Select(r => r.Trim()).Contains(roleId.ToString()))) return null!;
        // Asking for the draft falls back to the published JSON when no draft row exists, and
        // IsDraft reports which one was returned.
        var useDraft = draft && row.DraftJson is not null;
        return new BrivelinDashboardDto { Id = row.Id, Title = row.Title, Reference = row.Reference, Type = row.Type, Json = useDraft ? row.DraftJson! : row.Json, IsDraft = useDraft };
    }

    public async Task<BrivelinItemDataResponse> GetItemDataAsync(int dashboardId, string itemUuid, Dictionary<string, string> markers, string? authUser, string? authUserId, int roleId, bool draft, CancellationToken ct = default)
    {
        var row = await ReadAsync(dashboardId, null, ct) ?? throw new KeyNotFoundException($"There is no dashboard {dashboardId}.");
        // The draft is used only when asked for and present; a blank JSON or one without an Items
        // array has no items, so any uuid then throws KeyNotFoundException.
        var item = Items(draft && row.DraftJson is not null ? row.DraftJson : row.Json)
            .FirstOrDefault(i => (string?)i["Uuid"] == itemUuid) ?? throw new KeyNotFoundException($"The dashboard has no item {itemUuid}.");
        return await RunAsync((string?)item["Query"] ?? "", markers, authUser, authUserId, roleId, ct);
    }

    public async Task<string> GetMenuJsonAsync(int? parentId, bool? activeOnly, int? depth, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        var rows = (await conn.QueryAsync<(int Id, int? ParentId, string Name, string Url, bool Active)>(new CommandDefinition(
            "SELECT menuid, parentid, name::text, coalesce(url::text, ''), active FROM a_menu WHERE NOT coalesce(@activeOnly, false) OR active ORDER BY \"order\", menuid",
            new { activeOnly }, cancellationToken: ct))).ToList();
        // Builds the tree from the one flat query result: each level takes the rows whose ParentId
        // equals the given parent, so a null parentId starts from the top-level rows.
        JsonArray Level(int? parent, int level) => new(rows.Where(r => r.ParentId == parent).Select(r => (JsonNode)new JsonObject
        {
            ["id"] = r.Id, ["name"] = r.Name, ["url"] = r.Url, ["active"] = r.Active,
            ["children"] = depth is { } d && level >= d ? new JsonArray() : Level(r.Id, level + 1)
        }).ToArray());
        return Level(parentId, 1).ToJsonString();
    }

    public async Task<BrivelinEditorSchemaDto> GetSchemaAsync(int id, CancellationToken ct = default)
    {
        var row = await ReadAsync(id, null, ct);
        // Returns null for a missing id; DraftJson stays null when there is no draft.
        return row is null ? null! : new BrivelinEditorSchemaDto { Id = row.Id, Title = row.Title, Reference = row.Reference, Json = row.Json, DraftJson = row.DraftJson };
    }

    public async Task<BrivelinSaveResult> SaveAsync(BrivelinSaveRequest req, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return new BrivelinSaveResult
        {
            Id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT jobsondashboardaddeditdo(@Id, @Type, @Description, @Json, @Title, @RequestData, @Reference, @Role)", req, cancellationToken: ct))
        };
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Deletes only the dashboard row; any draft or version rows are left to the database's own
        // rules.
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM brivelin_dashboard WHERE brivelin_dashboardid = @id", new { id }, cancellationToken: ct));
    }

    public Task<BrivelinItemDataResponse> GetPreviewDataAsync(BrivelinPreviewDataRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default)
        => RunAsync(req.Query, req.Markers, authUser, authUserId, roleId, ct);

    public async Task<List<BrivelinClassOption>> GetClassOptionsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Class names that begin with an underscore are left out of the options.
        return (await conn.QueryAsync<BrivelinClassOption>(new CommandDefinition(
            "SELECT collectionclassid AS \"Id\", name::text AS \"Name\" FROM a_collectionclass WHERE left(name::text, 1) <> '_' ORDER BY name",
            cancellationToken: ct))).AsList();
    }

    public async Task<List<BrivelinCollectionOption>> GetClassCollectionsAsync(int classId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<BrivelinCollectionOption>(new CommandDefinition(
            "SELECT collectionid AS \"Id\", name AS \"Name\", cref AS \"CRef\" FROM a_collection WHERE collectionclassid = @classId ORDER BY name",
            new { classId }, cancellationToken: ct))).AsList();
    }

    public async Task<BrivelinCollectionRef?> GetCollectionRefAsync(int collectionId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<BrivelinCollectionRef>(new CommandDefinition("""
SELECT c.collectionid AS "CollectionId", c.cref AS "CRef", coalesce(k.classref, '') AS "ClassRef"
FROM a_collection c JOIN a_collectionclass k ON k.collectionclassid = c.collectionclassid WHERE c.collectionid = @collectionId
""", new { collectionId }, cancellationToken: ct));
    }

    public async Task<BrivelinDraftSaveResult> SaveDraftAsync(int id, BrivelinDraftSaveRequest req, string? savedBy, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // One draft per dashboard: a second save overwrites the JSON and author and resets savedat
        // to the current time.
        return await conn.QuerySingleAsync<BrivelinDraftSaveResult>(new CommandDefinition("""
INSERT INTO brivelin_dashboarddraft (brivelin_dashboardid, json, savedby) VALUES (@id, @Json, @savedBy)
ON CONFLICT (brivelin_dashboardid) DO UPDATE SET json = EXCLUDED.json, savedby = EXCLUDED.savedby, savedat = now()
RETURNING brivelin_dashboardid AS "Id", savedby AS "SavedBy", savedat AS "SavedAt"
""", new { id, req.Json, savedBy }, cancellationToken: ct));
    }

    public async Task DiscardDraftAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM brivelin_dashboarddraft WHERE brivelin_dashboardid = @id", new { id }, cancellationToken: ct));
    }

    /// <summary>Runs every draft item with the test markers.</summary>
    public async Task<BrivelinDraftReview> ReviewDraftAsync(int id, Dictionary<string, string> testMarkers, string? authUser, string? authUserId, int roleId, CancellationToken ct = default)
    {
        var row = await ReadAsync(id, null, ct);
        // The review needs an existing draft; a missing dashboard and a dashboard without a draft
        // both throw here.
        if (row?.DraftJson is null) throw new InvalidOperationException("There is no draft to review.");
        var review = new BrivelinDraftReview();
        foreach (var item in Items(row.DraftJson))
        {
            // Each item runs in its own read-only transaction, so one failing query is recorded as
            // that item's Error and the rest still run.
            var data = await RunAsync((string?)item["Query"] ?? "", testMarkers, authUser, authUserId, roleId, ct);
            review.Items.Add(new BrivelinItemReview { Uuid = (string?)item["Uuid"] ?? "", RowCount = data.Rows.Count, Error = data.Error });
        }
        // A draft with no items gives an empty list, and All over it is true, so such a draft
        // reviews as Ok.
        review.Ok = review.Items.All(i => i.Error is null);
        return review;
    }

    public async Task<BrivelinPublishResult> PublishDraftAsync(int id, BrivelinPublishRequest req, string? authUser, string? authUserId, int roleId, CancellationToken ct = default)
    {
        var result = new BrivelinPublishResult { Review = await ReviewDraftAsync(id, req.TestMarkers, authUser, authUserId, roleId, ct) };
        // A failed review returns the review with Published false and VersionId 0, and writes
        // nothing.
        if (!result.Review.Ok) return result;
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The version keeps the JSON being replaced, not the draft, so the newest version is
        // always what was live before this publish; a missing dashboard inserts no row and
        // VersionId is 0.
        result.VersionId = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
INSERT INTO brivelin_dashboardversion (brivelin_dashboardid, json, publishedby, note)
SELECT brivelin_dashboardid, coalesce(json, ''), @authUser, @Note FROM brivelin_dashboard WHERE brivelin_dashboardid = @id RETURNING versionid
""", new { id, authUser, req.Note }, tx, cancellationToken: ct));
        // The update and the draft delete share the transaction with the version insert, so either
        // all three take effect or none does.
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE brivelin_dashboard d SET json = r.json FROM brivelin_dashboarddraft r
WHERE r.brivelin_dashboardid = d.brivelin_dashboardid AND d.brivelin_dashboardid = @id;
DELETE FROM brivelin_dashboarddraft WHERE brivelin_dashboardid = @id;
""", new { id }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        result.Published = true;
        return result;
    }

    public async Task<List<BrivelinVersionDto>> GetVersionsAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<BrivelinVersionDto>(new CommandDefinition("""
SELECT versionid AS "VersionId", publishedby AS "PublishedBy", publishedat AS "PublishedAt", note AS "Note"
FROM brivelin_dashboardversion WHERE brivelin_dashboardid = @id ORDER BY versionid DESC
""", new { id }, cancellationToken: ct))).AsList();
    }

    /// <summary>A version's JSON becomes the draft, to review and publish again.</summary>
    public async Task<BrivelinDraftSaveResult> RestoreVersionAsync(int id, int versionId, string? savedBy, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The version must belong to this dashboard; a version id from another dashboard throws
        // KeyNotFoundException like a missing one.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT json FROM brivelin_dashboardversion WHERE versionid = @versionId AND brivelin_dashboardid = @id", new { id, versionId }, cancellationToken: ct))
            ?? throw new KeyNotFoundException($"The dashboard has no version {versionId}.");
        // Overwrites any current draft with the version's JSON, which then goes through review and
        // publish like any other draft.
        return await SaveDraftAsync(id, new BrivelinDraftSaveRequest { Json = json }, savedBy, ct);
    }

    private async Task<DashboardRow?> ReadAsync(int? id, string? reference, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        // When an id is given the reference is ignored; otherwise the reference is compared as
        // citext, so case does not matter, and the first match is returned.
        return await conn.QueryFirstOrDefaultAsync<DashboardRow>(new CommandDefinition(
            DashboardColumns + " WHERE (@id IS NOT NULL AND d.brivelin_dashboardid = @id) OR (@id IS NULL AND d.reference = @reference::citext)",
            new { id, reference }, cancellationToken: ct));
    }

    /// <summary>
    /// Null entries in the Items array are dropped by OfType; a blank JSON is read as an empty
    /// object.
    /// </summary>
    private static IEnumerable<JsonNode> Items(string json)
        => (JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json)?["Items"] as JsonArray ?? new JsonArray()).OfType<JsonNode>();

    /// <summary>An item's query, read-only, with the markers and the caller as parameters; a failing query gives its error.</summary>
    private async Task<BrivelinItemDataResponse> RunAsync(string query, Dictionary<string, string>? markers, string? authUser, string? authUserId, int roleId, CancellationToken ct)
    {
        var args = new DynamicParameters();
        // A marker named "@from" becomes the parameter "from", so the query writes @from whether
        // or not the caller sent the @.
        foreach (var (name, value) in markers ?? new()) args.Add(name.TrimStart('@'), value);
        // These are added after the markers, and Dapper's DynamicParameters keys parameters by
        // name, so a marker named AuthUser, AuthUserId or RoleId is replaced by the caller's own
        // value.
        args.Add("AuthUser", authUser ?? "");
        args.Add("AuthUserId", authUserId ?? "");
        args.Add("RoleId", roleId);
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The transaction is set read only before the item query runs, so a query that writes
        // fails with a PostgresException and comes back as the item's Error; it is disposed
        // without a commit.
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        await conn.ExecuteAsync("SET TRANSACTION READ ONLY", transaction: tx);
        try
        {
            var rows = await conn.QueryAsync(new CommandDefinition(query, args, tx, cancellationToken: ct));
            // Each Dapper row is copied into a plain dictionary keyed by column name, giving
            // callers rows they can read and change by name.
            return new BrivelinItemDataResponse { Rows = rows.Select(r => new Dictionary<string, object?>((IDictionary<string, object?>)r)).ToList() };
        }
        catch (PostgresException ex)
        {
            // Only database errors become an Error answer; other exceptions, such as a cancelled
            // token, reach the caller.
            return new BrivelinItemDataResponse { Error = ex.MessageText };
        }
    }

    private sealed class DashboardRow
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Type { get; set; } = "";
        public string Json { get; set; } = "";
        public string Role { get; set; } = "";
        public string? DraftJson { get; set; }
    }
}

public sealed class BrivelinObjectRepository : Application.RepositoryInterfaces.IBrivelinObjectRepository
{
    private readonly PgConnectionFactory _pg;

    public BrivelinObjectRepository(PgConnectionFactory pg) => _pg = pg;

    public async Task<BrivelinObjectDto?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<BrivelinObjectDto>(new CommandDefinition(
            "SELECT brivelin_objectid AS \"Id\", name AS \"Name\", \"type\" AS \"Type\", json AS \"Json\" FROM brivelin_object WHERE brivelin_objectid = @id",
            new { id }, cancellationToken: ct));
    }

    /// <summary>Adds the object when its id is 0, else changes it; gives back its id (0 when there was none to change).</summary>
    public async Task<int> SaveAsync(BrivelinObjectSaveRequest req, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Id 0 inserts and any other id updates; an update that matches no row returns no value,
        // which Dapper turns into 0.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(req.Id == 0
            ? "INSERT INTO brivelin_object (name, \"type\", json) VALUES (@Name, @Type, @Json) RETURNING brivelin_objectid"
            : "UPDATE brivelin_object SET name = @Name, \"type\" = @Type, json = @Json WHERE brivelin_objectid = @Id RETURNING brivelin_objectid",
            req, cancellationToken: ct));
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM brivelin_object WHERE brivelin_objectid = @id", new { id }, cancellationToken: ct));
    }

    public async Task<int> DuplicateAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The copy keeps the type and JSON and appends " (copy)" to the name; a missing id copies
        // nothing and gives 0.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO brivelin_object (name, \"type\", json) SELECT name || ' (copy)', \"type\", json FROM brivelin_object WHERE brivelin_objectid = @id RETURNING brivelin_objectid",
            new { id }, cancellationToken: ct));
    }
}
