/*
 * Item batches over any table of the public schema: the table and column names are looked up in
 * the catalog and quoted, the value and item ids go as parameters. Prepare stores the batch with
 * its counts; execute sets the column on the items that differ and returns their ids.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Prepare and execute each look the table up again in the catalog, so a batch is checked against
/// the schema as it stands at that moment.
/// </summary>
public sealed class ItemBatchRepository : IItemBatchRepository
{
    private readonly PgConnectionFactory _pg;

    public ItemBatchRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// One catalog column: its name, its type as format_type spells it, and whether it is part of
    /// the primary key.
    /// </summary>
    private sealed record Col(string Name, string DataType, bool IsKey);

    /// <summary>
    /// Reads only ordinary tables (relkind r) in public whose name matches exactly, and skips
    /// system and dropped columns. An unknown name or a view gives an empty list. With a composite
    /// key, several columns carry IsKey.
    /// </summary>
    private static async Task<List<Col>> ColumnsAsync(NpgsqlConnection conn, string tableRef, CancellationToken ct) =>
        (await conn.QueryAsync<Col>(new CommandDefinition("""
SELECT a.attname::text AS Name, format_type(a.atttypid, a.atttypmod) AS DataType,
       EXISTS (SELECT 1 FROM pg_index i WHERE i.indrelid = c.oid AND i.indisprimary AND a.attnum = ANY(i.indkey)) AS IsKey
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
WHERE n.nspname = 'public' AND c.relkind = 'r' AND c.relname = @tableRef
ORDER BY a.attnum
""", new { tableRef }, cancellationToken: ct))).AsList();

    /// <summary>
    /// Makes a quoted identifier by doubling inner quotes, so my"col becomes "my""col". The quoting
    /// also keeps the exact case the catalog holds.
    /// </summary>
    private static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// The key is the first primary-key column in column order; the other columns are listed, with
    /// their types only in dev mode. An unknown table gives a null key and no columns.
    /// </summary>
    public async Task<ItemBatchSchemaDto> GetSchemaAsync(string tableRef, bool devMode, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        var cols = await ColumnsAsync(conn, tableRef, ct);
        return new ItemBatchSchemaDto
        {
            TableRef = tableRef,
            KeyColumn = cols.FirstOrDefault(c => c.IsKey)?.Name,
            Columns = cols.Where(c => !c.IsKey).Select(c => new ItemBatchColumnDto { Name = c.Name, DataType = devMode ? c.DataType : null }).ToList()
        };
    }

    public async Task<ItemBatchPrepareResponse> PrepareAsync(ItemBatchPrepareRequest req, string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        var cols = await ColumnsAsync(conn, req.TableRef, ct);
        // With a composite primary key, only the first key column in column order is used.
        var key = cols.FirstOrDefault(c => c.IsKey);
        var col = cols.FirstOrDefault(c => c.Name == req.Column && !c.IsKey);
        // A null key covers both an unknown table and a table without a primary key, and both
        // report as an unknown table.
        if (key is null) return new ItemBatchPrepareResponse { Error = $"Unknown table {req.TableRef}." };
        if (col is null) return new ItemBatchPrepareResponse { Error = $"Unknown column {req.Column}." };
        if (req.ItemIds.Count == 0) return new ItemBatchPrepareResponse { Error = "No items." };
        var ids = req.ItemIds.ToArray();
        // Keys are compared as text, so string ids match any key type. IS DISTINCT FROM treats
        // nulls as values, so setting null where null already is counts as no change. A value that
        // cannot be cast to the column type makes the query throw. Example: 3 ids, 2 found and 1
        // already equal give 2 items and 1 change.
        var counts = await conn.QuerySingleAsync<(long, long)>(new CommandDefinition(
            $"SELECT count(*), count(*) FILTER (WHERE {Q(col.Name)} IS DISTINCT FROM CAST(@Value AS {col.DataType})) FROM {Q(req.TableRef)} WHERE {Q(key.Name)}::text = ANY(@ids)",
            new { req.Value, ids }, cancellationToken: ct));
        // Ids that match no row end the same way as an empty list.
        if (counts.Item1 == 0) return new ItemBatchPrepareResponse { Error = "No items." };
        var batchId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO item_batch (tableref, columnname, value, itemids, createdby) VALUES (@TableRef, @Column, @Value, @ids, @authUser) RETURNING batchid",
            new { req.TableRef, req.Column, req.Value, ids, authUser }, cancellationToken: ct));
        return new ItemBatchPrepareResponse { BatchId = batchId, ItemCount = (int)counts.Item1, ChangeCount = (int)counts.Item2 };
    }

    private sealed class Batch
    {
        public string TableRef { get; set; } = "";
        public string ColumnName { get; set; } = "";
        public string? Value { get; set; }
        public string[] ItemIds { get; set; } = [];
    }

    /// <summary>
    /// Inside one transaction, the executedat stamp claims the batch so it runs once. Any return
    /// before the commit lets disposal roll the stamp back, which keeps the batch pending.
    /// </summary>
    public async Task<ItemBatchExecuteResponse> ExecuteAsync(ItemBatchExecuteRequest req, string authUser, bool devMode, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        var batch = await conn.QueryFirstOrDefaultAsync<Batch>(new CommandDefinition(
            "UPDATE item_batch SET executedat = now() WHERE batchid = @BatchId AND executedat IS NULL RETURNING tableref AS TableRef, columnname AS ColumnName, value AS Value, itemids AS ItemIds",
            new { req.BatchId }, tx, cancellationToken: ct));
        if (batch is null) return new ItemBatchExecuteResponse { Error = $"There is no prepared batch {req.BatchId}." };
        // The catalog is read again, because the table or column may have changed since prepare.
        var cols = await ColumnsAsync(conn, batch.TableRef, ct);
        var key = cols.FirstOrDefault(c => c.IsKey);
        var col = cols.FirstOrDefault(c => c.Name == batch.ColumnName && !c.IsKey);
        if (key is null || col is null) return new ItemBatchExecuteResponse { Error = $"Unknown table {batch.TableRef}." };
        // Only rows whose value differs are updated, so the returned ids are exactly the rows
        // changed. These can differ from the prepared count if the data moved in between.
        var sql = $"UPDATE {Q(batch.TableRef)} SET {Q(col.Name)} = CAST(@Value AS {col.DataType}) WHERE {Q(key.Name)}::text = ANY(@ItemIds) AND {Q(col.Name)} IS DISTINCT FROM CAST(@Value AS {col.DataType}) RETURNING {Q(key.Name)}::text";
        var changed = (await conn.QueryAsync<string>(new CommandDefinition(sql, new { batch.Value, batch.ItemIds }, tx, cancellationToken: ct))).AsList();
        await tx.CommitAsync(ct);
        // The SQL given back in dev mode shows the parameter placeholders, not the value or the
        // ids.
        return new ItemBatchExecuteResponse { ChangedIds = changed, Sql = devMode ? sql : null };
    }
}
