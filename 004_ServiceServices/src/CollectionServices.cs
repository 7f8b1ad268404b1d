/*
 * Comments on records, the display currency, and the collection classes and collections the
 * collection editor and the class list read, each straight over PostgreSQL.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;
using Persistence.Repository;

namespace Service.Services;

/// <summary>
/// Holds nothing but the connection factory; each call opens its own connection and disposes it
/// when the method returns.
/// </summary>
public sealed class CommentService : ICommentService
{
    private readonly PgConnectionFactory _pg;

    public CommentService(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// An empty or whitespace recordId throws before any connection opens. The table name is
    /// lowered on both sides, so "AppGroup" and "appgroup" find the same rows, while recordid must
    /// match exactly. Sorting by commentid after createdat puts comments with the same timestamp in
    /// a fixed order.
    /// </summary>
    public async Task<List<CommentDto>> GetCommentsAsync(string table, string recordId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recordId)) throw new ArgumentException("Say which record the comments are on.");
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<CommentDto>(new CommandDefinition("""
SELECT commentid AS "CommentId", comment AS "Comment", createdby AS "CreatedBy", createdat AS "CreatedAt"
FROM comments WHERE lower(tablename) = lower(@table) AND recordid = @recordId ORDER BY createdat, commentid
""", new { table, recordId }, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// The comment is checked before the record id. Whitespace-only text is rejected, so trimming
    /// never stores an empty comment. The answer is the whole list, read again through
    /// GetCommentsAsync, with the new comment in its sorted place.
    /// </summary>
    public async Task<List<CommentDto>> AddCommentAsync(string table, string recordId, string comment, string user, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(comment)) throw new ArgumentException("Write a comment first.");
        if (string.IsNullOrWhiteSpace(recordId)) throw new ArgumentException("Say which record the comment is on.");
        await using var conn = _pg.Create();
        // Only AppGroup and A_Collection records are checked for existence; for any other table
        // name the insert goes ahead without a lookup.
        if (table.Equals("AppGroup", StringComparison.OrdinalIgnoreCase) || table.Equals("A_Collection", StringComparison.OrdinalIgnoreCase))
        {
            // Ids are compared as text, so the recordId "007" does not match the appgroup with id
            // 7.
            var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                table.Equals("AppGroup", StringComparison.OrdinalIgnoreCase)
                    ? "SELECT EXISTS (SELECT 1 FROM appgroup WHERE appgroupid::text = @recordId)"
                    : "SELECT EXISTS (SELECT 1 FROM a_collection WHERE collectionid::text = @recordId)",
                new { recordId }, cancellationToken: ct));
            // Throws before the insert, so no comment row is written for a record that does not
            // exist.
            if (!exists) throw new KeyNotFoundException();
        }
        // The table name is stored exactly as the caller gave it; the lower() match on read makes
        // its casing irrelevant.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO comments (tablename, recordid, comment, createdby) VALUES (@table, @recordId, @comment, @user)",
            new { table, recordId, comment = comment.Trim(), user }, cancellationToken: ct));
        return await GetCommentsAsync(table, recordId, ct);
    }
}

public sealed class CurrencyService : ICurrencyService
{
    private readonly PgConnectionFactory _pg;

    public CurrencyService(PgConnectionFactory pg) => _pg = pg;

    /// <summary>The currency marked for display; with none marked, amounts stay as stored.</summary>
    public async Task<CurrencyDto> GetCurrentAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // There is no ORDER BY, so if several rows have isdisplay set, whichever the database
        // returns first is used. With none set, a default-constructed CurrencyDto comes back
        // instead of null.
        return await conn.QueryFirstOrDefaultAsync<CurrencyDto>(new CommandDefinition(
            "SELECT code AS \"Code\", symbol AS \"Symbol\", rate AS \"Rate\" FROM currency WHERE isdisplay",
            cancellationToken: ct)) ?? new CurrencyDto();
    }
}

public sealed class CollectionEditorService : ICollectionEditorService, IACollectionClassService
{
    /// <summary>
    /// This SELECT has no WHERE or ORDER BY; callers append theirs, each starting with a space. The
    /// quoted aliases match the DTO property names so Dapper can map the columns.
    /// </summary>
    private const string ClassColumns = """
SELECT collectionclassid AS "CollectionClassId", name::text AS "Name",
       defaultcollectiontype::text AS "DefaultCollectionType", description AS "Description"
FROM a_collectionclass
""";

    private readonly PgConnectionFactory _pg;

    public CollectionEditorService(PgConnectionFactory pg) => _pg = pg;

    /// <summary>The collection types of the listed classes; names starting with _ are hidden.</summary>
    public async Task<List<string>> GetTypesAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Classes whose name starts with '_' add no type to this list. ORDER BY 1 sorts by the
        // type text.
        return (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT DISTINCT defaultcollectiontype::text FROM a_collectionclass WHERE left(name::text, 1) <> '_' ORDER BY 1",
            cancellationToken: ct))).AsList();
    }

    public async Task<List<CollectionClassDto>> GetClassesAsync(string type, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Casting the parameter to citext makes the type match case-insensitive.
        return (await conn.QueryAsync<CollectionClassDto>(new CommandDefinition(
            ClassColumns + " WHERE defaultcollectiontype = @type::citext AND left(name::text, 1) <> '_' ORDER BY name",
            new { type }, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// The collections of a type, of one class when classId is set. Admins and editors see every
    /// one; other roles only those they own.
    /// </summary>
    public async Task<List<CollectionDto>> GetCollectionsAsync(string type, int classId, string userId, int roleId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // A classId of 0 means every class of the type. For example, roleId 3 with userId "u1"
        // returns only the collections owned by "u1". Unlike GetClassesAsync, this query does not
        // hide classes whose names start with '_'.
        return (await conn.QueryAsync<CollectionDto>(new CommandDefinition("""
SELECT c.collectionid AS "CollectionId", c.collectionclassid AS "CollectionClassId", c.name AS "Name",
       c.cref AS "CRef", c.owner AS "Owner"
FROM a_collection c JOIN a_collectionclass k ON k.collectionclassid = c.collectionclassid
WHERE k.defaultcollectiontype = @type::citext AND (@classId = 0 OR c.collectionclassid = @classId)
  AND (@roleId IN (1, 2) OR c.owner = @userId)
ORDER BY c.name
""", new { type, classId, userId, roleId }, cancellationToken: ct))).AsList();
    }

    public async Task<List<CollectionClassDto>> GetAllAsync()
    {
        await using var conn = _pg.Create();
        // Takes no cancellation token and applies no '_' filter, so it returns every class,
        // including those GetClassesAsync leaves out.
        return (await conn.QueryAsync<CollectionClassDto>(ClassColumns + " ORDER BY name")).AsList();
    }
}
