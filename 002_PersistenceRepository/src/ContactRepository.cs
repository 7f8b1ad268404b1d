/*
 * Contacts on app groups, collection classes and collections, kept in the contacts table against
 * the users table.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>
/// Each method builds its own connection from the factory and disposes it when done, so no
/// connection or transaction is shared between calls.
/// </summary>
public sealed class ContactRepository : IContactRepository
{
    private readonly PgConnectionFactory _pg;

    public ContactRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// The switch is case-sensitive, so the item type must be spelled exactly like these labels.
    /// Ids are compared as text, so one string parameter serves whatever type each key column has.
    /// </summary>
    public async Task<string?> GetItemNameAsync(string itemType, string itemId, CancellationToken ct = default)
    {
        var sql = itemType switch
        {
            "AppGroup" => "SELECT name::text FROM appgroup WHERE appgroupid::text = @itemId",
            "A_CollectionClass" => "SELECT name::text FROM a_collectionclass WHERE collectionclassid::text = @itemId",
            "A_Collection" => "SELECT name::text FROM a_collection WHERE collectionid::text = @itemId",
            _ => null
        };
        // An unknown item type yields null without touching the database, the same answer as an id
        // with no row.
        if (sql is null) return null;
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<string>(new CommandDefinition(sql, new { itemId }, cancellationToken: ct));
    }

    /// <summary>
    /// Both sides are lowered, so the lookup ignores case and returns the userid as stored; if
    /// several rows differ only by case, the first one found is returned.
    /// </summary>
    public async Task<ContactUserDto?> GetUserAsync(string userId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<ContactUserDto>(new CommandDefinition(
            "SELECT userid AS \"UserId\", username AS \"UserName\", email AS \"Email\" FROM users WHERE lower(userid) = lower(@userId)",
            new { userId }, cancellationToken: ct));
    }

    /// <summary>
    /// Runs a delete, then an insert, in one transaction. With replace, every contact of that type
    /// on the item goes first: Owner held by A, add B, and only B remains. Without replace, only
    /// the same user's row goes, so adding a user twice leaves one row.
    /// </summary>
    public async Task AddAsync(string itemType, string itemId, string contactType, string userId, bool replace, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        var args = new { itemType, itemId, contactType, userId };
        await conn.ExecuteAsync(new CommandDefinition(
            replace
                ? "DELETE FROM contacts WHERE itemtype = @itemType AND itemid = @itemId AND contacttype = @contactType"
                : "DELETE FROM contacts WHERE itemtype = @itemType AND itemid = @itemId AND contacttype = @contactType AND userid = @userId",
            args, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO contacts (itemtype, itemid, contacttype, userid) VALUES (@itemType, @itemId, @contactType, @userId)",
            args, tx, cancellationToken: ct));
        // Leaving before the commit lets disposal roll back, so a delete is never kept without its
        // insert.
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Deletes and reads back in one statement. The item type and id must match too, so a contact
    /// id from another item deletes nothing and yields null. The left join keeps the answer when
    /// the user row is gone, with empty name and email.
    /// </summary>
    public async Task<ContactDto?> DeleteAsync(int contactId, string itemType, string itemId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return await conn.QueryFirstOrDefaultAsync<ContactDto>(new CommandDefinition("""
WITH d AS (DELETE FROM contacts WHERE contactid = @contactId AND itemtype = @itemType AND itemid = @itemId RETURNING *)
SELECT d.contactid AS "ContactId", d.contacttype AS "ContactType", d.userid AS "UserId",
       coalesce(u.username, '') AS "Name", coalesce(u.email, '') AS "Email"
FROM d LEFT JOIN users u ON u.userid = d.userid
""", new { contactId, itemType, itemId }, cancellationToken: ct));
    }

    /// <summary>
    /// A contact whose user row is missing has a null username, so it sorts after the named
    /// contacts of its type.
    /// </summary>
    public async Task<List<ContactDto>> ListAsync(string itemType, string itemId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return (await conn.QueryAsync<ContactDto>(new CommandDefinition("""
SELECT c.contactid AS "ContactId", c.contacttype AS "ContactType", c.userid AS "UserId",
       coalesce(u.username, '') AS "Name", coalesce(u.email, '') AS "Email"
FROM contacts c LEFT JOIN users u ON u.userid = c.userid
WHERE c.itemtype = @itemType AND c.itemid = @itemId
ORDER BY c.contacttype, u.username, c.contactid
""", new { itemType, itemId }, cancellationToken: ct))).AsList();
    }
}
