/*
 * Landing pages and insights of assets, applications, app groups and users, and the collections an
 * item can be put in; null when the item is not there.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

public sealed class LandingRepository : ILandingRepository
{
    private readonly PgConnectionFactory _pg;

    public LandingRepository(PgConnectionFactory pg) => _pg = pg;

    public Task<AssetLandingDto?> GetAssetAsync(string assetId, CancellationToken ct = default)
        => One<AssetLandingDto>("SELECT assetid AS \"AssetId\", name AS \"Name\", userid AS \"UserId\" FROM asset WHERE assetid = @id", assetId, ct);

    /// <summary>
    /// The left join keeps an application that has no group; a missing group name or app name comes
    /// back empty.
    /// </summary>
    public Task<ApplicationLandingDto?> GetApplicationAsync(string applicationId, CancellationToken ct = default)
        => One<ApplicationLandingDto>("""
SELECT a.applicationid AS "ApplicationId", coalesce(a.name, '') AS "Name", coalesce(g.name, '') AS "AppGroupName"
FROM application a LEFT JOIN appgroup g ON g.appgroupid = a.appgroupid WHERE a.applicationid = @id
""", applicationId, ct);

    /// <summary>
    /// AppCount is a correlated count, so a group with no applications gives 0, not a missing row.
    /// </summary>
    public Task<AppGroupLandingDto?> GetAppGroupAsync(int appGroupId, CancellationToken ct = default)
        => One<AppGroupLandingDto>("""
SELECT g.appgroupid AS "AppGroupId", g.name AS "Name", (SELECT count(*)::int FROM application a WHERE a.appgroupid = g.appgroupid) AS "AppCount"
FROM appgroup g WHERE g.appgroupid = @id
""", appGroupId, ct);

    /// <summary>
    /// Matches userid exactly, case included, unlike the contact repository's user lookup.
    /// </summary>
    public Task<UserLandingDto?> GetUserAsync(string userId, CancellationToken ct = default)
        => One<UserLandingDto>("SELECT userid AS \"UserId\", username AS \"UserName\", email AS \"Email\" FROM users WHERE userid = @id", userId, ct);

    /// <summary>
    /// Null only when the asset is missing; an asset with no applications gives AppCount 0.
    /// </summary>
    public Task<AssetInsightsDto?> GetAssetInsightsAsync(string assetId, CancellationToken ct = default)
        => One<AssetInsightsDto>("""
SELECT s.assetid AS "AssetId", (SELECT count(*)::int FROM asset_application x WHERE x.assetid = s.assetid) AS "AppCount"
FROM asset s WHERE s.assetid = @id
""", assetId, ct);

    /// <summary>
    /// AssetCount counts the assets whose userid is this user.
    /// </summary>
    public Task<UserInsightsDto?> GetUserInsightsAsync(string userId, CancellationToken ct = default)
        => One<UserInsightsDto>("""
SELECT u.userid AS "UserId", (SELECT count(*)::int FROM asset s WHERE s.userid = u.userid) AS "AssetCount"
FROM users u WHERE u.userid = @id
""", userId, ct);

    public Task<ApplicationInsightsDto?> GetApplicationInsightsAsync(string applicationId, CancellationToken ct = default)
        => One<ApplicationInsightsDto>("""
SELECT a.applicationid AS "ApplicationId", (SELECT count(*)::int FROM asset_application x WHERE x.applicationid = a.applicationid) AS "AssetCount"
FROM application a WHERE a.applicationid = @id
""", applicationId, ct);

    /// <summary>The collections of the item type's classes that the item is not in yet; hidden (_) classes only in dev mode.</summary>
    public async Task<List<LandingCollectionOptionDto>> GetCollectionOptionsAsync(string itemId, string itemType, bool devMode, CancellationToken ct = default)
    {
        // The item type is cast to citext, so it matches the class's type without regard to case.
        // When devMode is true, the hidden-class test is skipped; otherwise a class such as _setup
        // is left out. Collections that already hold the item id are dropped, matched by id alone.
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<LandingCollectionOptionDto>(new CommandDefinition("""
SELECT c.collectionid AS "CollectionId", c.name AS "Name", k.name::text AS "ClassName"
FROM a_collection c JOIN a_collectionclass k ON k.collectionclassid = c.collectionclassid
WHERE k.defaultcollectiontype = @itemType::citext AND (@devMode OR left(k.name::text, 1) <> '_')
  AND NOT EXISTS (SELECT 1 FROM a_collectionitem i WHERE i.collectionid = c.collectionid AND i.itemid = @itemId)
ORDER BY k.name, c.name
""", new { itemId, itemType, devMode }, cancellationToken: ct))).AsList();
    }

    private async Task<T?> One<T>(string sql, object id, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<T>(new CommandDefinition(sql, new { id }, cancellationToken: ct));
    }
}
