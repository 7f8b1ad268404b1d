/*
 * Application batches: prepare checks the app and counts the listed assets and those that lack it,
 * execute assigns the app to them in asset_application. Also the candidate apps of an asset, the
 * collection classes and collections for an item type, and one app's details.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>
/// Each method opens its own connection; prepare stores a batch row that execute later applies
/// once.
/// </summary>
public sealed class ItemBatchAppsRepository : IItemBatchAppsRepository
{
    private readonly PgConnectionFactory _pg;

    public ItemBatchAppsRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// One aggregate query always returns a single row, even when no listed asset exists, so
    /// QuerySingleAsync cannot fail on zero rows. An existing asset counts once, however often it
    /// is listed. Example: ids A1, A2 and X9, where X9 is no asset and A1 has the app already, give
    /// 2 assets and 1 new.
    /// </summary>
    public async Task<ItemBatchAppsPrepareResponse> PrepareAsync(ItemBatchAppsPrepareRequest req, string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        var ids = req.AssetIds.ToArray();
        var r = await conn.QuerySingleAsync<(bool, long, long)>(new CommandDefinition("""
SELECT EXISTS (SELECT 1 FROM application WHERE applicationid = @ApplicationId),
       count(*), count(*) FILTER (WHERE NOT EXISTS (SELECT 1 FROM asset_application x WHERE x.assetid = a.assetid AND x.applicationid = @ApplicationId))
FROM asset a WHERE a.assetid = ANY(@ids)
""", new { req.ApplicationId, ids }, cancellationToken: ct));
        // The application is checked before the asset count, so a missing app is reported even
        // when no assets match.
        if (!r.Item1) return new ItemBatchAppsPrepareResponse { Error = $"There is no application {req.ApplicationId}." };
        if (r.Item2 == 0) return new ItemBatchAppsPrepareResponse { Error = "No assets." };
        // The full requested id list is stored, not only the ids found; execute joins asset again
        // to drop those that are not there.
        var batchId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO item_batch_app (applicationid, assetids, createdby) VALUES (@ApplicationId, @ids, @authUser) RETURNING batchid",
            new { req.ApplicationId, ids, authUser }, cancellationToken: ct));
        return new ItemBatchAppsPrepareResponse { BatchId = batchId, AssetCount = (int)r.Item2, NewCount = (int)r.Item3 };
    }

    /// <summary>
    /// Lists every application not yet on the asset, by name then version; an unknown asset id gets
    /// them all.
    /// </summary>
    public async Task<List<ItemBatchAppCandidateDto>> GetCandidateAppsAsync(string assetId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<ItemBatchAppCandidateDto>(new CommandDefinition("""
SELECT applicationid AS ApplicationId, name AS Name, version AS Version FROM application p
WHERE NOT EXISTS (SELECT 1 FROM asset_application x WHERE x.applicationid = p.applicationid AND x.assetid = @assetId)
ORDER BY name, version
""", new { assetId }, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// The update stamps executedat only while it is null. The first call claims the batch; a later
    /// call updates no row, leaves b empty and inserts nothing. Ids with no asset row drop out in
    /// the join, and rows that hit a unique conflict are skipped. An unknown or already executed
    /// batch changes nothing.
    /// </summary>
    public async Task ExecuteAsync(ItemBatchAppsExecuteRequest req, string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.ExecuteAsync(new CommandDefinition("""
WITH b AS (UPDATE item_batch_app SET executedat = now() WHERE batchid = @BatchId AND executedat IS NULL RETURNING *)
INSERT INTO asset_application (assetid, applicationid)
SELECT a.assetid, b.applicationid FROM b JOIN asset a ON a.assetid = ANY(b.assetids)
ON CONFLICT DO NOTHING
""", new { req.BatchId }, cancellationToken: ct));
    }

    public async Task<List<ItemBatchAppsCollectionClassDto>> GetCollectionClassesAsync(string itemType, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<ItemBatchAppsCollectionClassDto>(new CommandDefinition("""
SELECT collectionclassid AS CollectionClassId, name::text AS Name, description AS Description
FROM a_collectionclass WHERE defaultcollectiontype = @itemType ORDER BY name
""", new { itemType }, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// The class must also belong to the item type, else no rows come back. IsMine is true only
    /// when owner equals the caller; a null owner makes the comparison null, which coalesce turns
    /// to false.
    /// </summary>
    public async Task<List<ItemBatchAppsCollectionDto>> GetCollectionsAsync(string itemType, int classId, string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<ItemBatchAppsCollectionDto>(new CommandDefinition("""
SELECT c.collectionid AS CollectionId, c.name AS Name, c.owner AS Owner, coalesce(c.owner = @authUser, false) AS IsMine
FROM a_collection c JOIN a_collectionclass k ON k.collectionclassid = c.collectionclassid
WHERE k.collectionclassid = @classId AND k.defaultcollectiontype = @itemType
ORDER BY c.name
""", new { itemType, classId, authUser }, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// Never returns null: an unknown id gives a DTO carrying only the id asked for, with the other
    /// fields left at their defaults.
    /// </summary>
    public async Task<ItemBatchAppDetailsDto> GetAppDetailsAsync(string applicationId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<ItemBatchAppDetailsDto>(new CommandDefinition("""
SELECT p.applicationid AS ApplicationId, p.name AS Name, p.version AS Version, p.manufacturer AS Manufacturer,
       (SELECT count(*)::int FROM asset_application x WHERE x.applicationid = p.applicationid) AS AssetCount
FROM application p WHERE p.applicationid = @applicationId
""", new { applicationId }, cancellationToken: ct)) ?? new ItemBatchAppDetailsDto { ApplicationId = applicationId };
    }
}
