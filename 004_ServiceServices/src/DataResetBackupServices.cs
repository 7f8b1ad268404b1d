/*
 * Clears, backs up and restores the data tables of the public schema (all but the settings and the
 * maintenance log). Backups are copies of those tables in the schemas backup and before_restore;
 * datamaintenancelog records each action. An advisory lock keeps one of these running at a time.
 */
using System.Data;
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;
using Npgsql;
using Persistence.Repository;

namespace Service.Services;

/// <summary>
/// Shared table work for clearing, backing up and restoring the public data tables, where each
/// action runs in one transaction that first takes a transaction-scoped advisory lock, so a second
/// action fails at once instead of waiting. The data tables are found through information_schema,
/// counted, and either copied into another schema with CREATE TABLE AS or emptied with a single
/// TRUNCATE, and every action writes a datamaintenancelog row in the same transaction. Nothing
/// becomes visible until the caller commits, and any throw before that rolls back all of it.
/// </summary>
internal static class DataTables
{
    /// <summary>
    /// One key shared by all three actions, which is what makes them exclude one another.
    /// </summary>
    private const long LockKey = 9009;

    /// <summary>
    /// Opens the connection and a transaction that holds the lock until it ends, committed, rolled
    /// back or refused, so only one clear, backup or restore runs at a time.
    /// </summary>
    public static async Task<NpgsqlTransaction> BeginLockedAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        await conn.OpenAsync(ct);
        var tx = await conn.BeginTransactionAsync(ct);
        // The try variant returns false at once when another session holds the lock. The
        // transaction-scoped lock is released at commit or rollback, so no unlock call is needed.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT pg_try_advisory_xact_lock(@LockKey)", new { LockKey }, tx, cancellationToken: ct)))
        {
            // Disposing the uncommitted transaction rolls it back before the refusal is raised.
            await tx.DisposeAsync();
            throw new InvalidOperationException("A clear, backup or restore is already running.");
        }
        return tx;
    }

    public static async Task<List<DataTableCountDto>> CountAsync(IDbConnection conn, string schema, IDbTransaction? tx, CancellationToken ct)
    {
        // Only base tables are listed, so views are left out, and the settings and log tables are
        // excluded. For any schema other than public, only tables that also exist in public are
        // listed, so a saved copy of a table that is gone from public is neither counted nor
        // restored.
        var names = (await conn.QueryAsync<string>(new CommandDefinition("""
SELECT table_name::text FROM information_schema.tables
WHERE table_schema = @schema AND table_type = 'BASE TABLE'
  AND table_name NOT IN ('systemglobalproperties', 'datamaintenancelog')
  AND (@schema = 'public' OR table_name IN (SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'))
ORDER BY table_name
""", new { schema }, tx, cancellationToken: ct))).AsList();
        var list = new List<DataTableCountDto>();
        foreach (var name in names)
        {
            var sql = await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT format('SELECT count(*) FROM %I.%I', @schema, @name)", new { schema, name }, tx, cancellationToken: ct));
            // Each table is counted with its own query.
            list.Add(new DataTableCountDto { Table = name, Rows = await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql!, transaction: tx, cancellationToken: ct)) });
        }
        return list;
    }

    /// <summary>Replaces the schema target with copies of the public data tables.</summary>
    public static async Task<List<DataTableCountDto>> CopyOutAsync(IDbConnection conn, string target, IDbTransaction tx, CancellationToken ct)
    {
        // Tables and counts are taken first, in the same transaction as the copy, so the counts
        // match what is copied.
        var tables = await CountAsync(conn, "public", tx, ct);
        // The target schema is dropped with everything in it and then recreated empty.
        await conn.ExecuteAsync(new CommandDefinition($"DROP SCHEMA IF EXISTS \"{target}\" CASCADE; CREATE SCHEMA \"{target}\"", transaction: tx, cancellationToken: ct));
        foreach (var t in tables)
        {
            // CREATE TABLE AS copies columns and rows only, without keys, indexes or defaults.
            var sql = await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT format('CREATE TABLE %I.%I AS TABLE public.%I', @target, @name, @name)", new { target, name = t.Table }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(sql!, transaction: tx, cancellationToken: ct));
        }
        return tables;
    }

    public static async Task LogAsync(IDbConnection conn, string action, string by, long rows, IDbTransaction tx, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition("INSERT INTO datamaintenancelog (action, by, rows) VALUES (@action, @by, @rows)", new { action, by, rows }, tx, cancellationToken: ct));

    public static async Task TruncateAsync(IDbConnection conn, List<DataTableCountDto> tables, IDbTransaction tx, CancellationToken ct)
    {
        // With no names, string_agg would give null and so would the whole statement, so an empty
        // list returns early.
        if (tables.Count == 0) return;
        // Builds one statement naming every table. For the tables a and B it gives TRUNCATE
        // public.a, public."B" CASCADE. CASCADE also empties any table that references these
        // through a foreign key.
        var sql = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT 'TRUNCATE ' || string_agg(format('public.%I', n), ', ') || ' CASCADE' FROM unnest(@names::text[]) n",
            new { names = tables.Select(t => t.Table).ToArray() }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(sql!, transaction: tx, cancellationToken: ct));
    }
}

public sealed class DataResetService : IDataResetService
{
    private readonly PgConnectionFactory _pg;

    public DataResetService(PgConnectionFactory pg) => _pg = pg;

    public async Task<DataResetImpactDto> GetImpactAsync(CancellationToken ct)
    {
        await using var conn = _pg.Create();
        // No lock or transaction is taken, so this is a point-in-time count for showing what a
        // reset would affect.
        var tables = await DataTables.CountAsync(conn, "public", null, ct);
        return new DataResetImpactDto { Tables = tables, TotalRows = tables.Sum(t => t.Rows) };
    }

    public async Task<DataResetResultDto> ResetAsync(string userName, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await using var tx = await DataTables.BeginLockedAsync(conn, ct);
        // Recounted under the lock, so the logged total matches what is truncated.
        var tables = await DataTables.CountAsync(conn, "public", tx, ct);
        var total = tables.Sum(t => t.Rows);
        // When there is nothing to clear, it throws; disposing the transaction rolls back and no
        // log row is written.
        if (total == 0) throw new InvalidOperationException("There is no data to clear.");
        await DataTables.TruncateAsync(conn, tables, tx, ct);
        await DataTables.LogAsync(conn, "clear", userName, total, tx, ct);
        // The truncate and its log row commit together.
        await tx.CommitAsync(ct);
        return new DataResetResultDto { Tables = tables, TotalRows = total, ClearedBy = userName, ClearedUtc = DateTime.UtcNow };
    }
}

public sealed class DataBackupService : IDataBackupService
{
    private readonly PgConnectionFactory _pg;

    public DataBackupService(PgConnectionFactory pg) => _pg = pg;

    public async Task<DataBackupStatusDto> GetStatusAsync(CancellationToken ct)
    {
        await using var conn = _pg.Create();
        // FROM (SELECT 1) guarantees exactly one row even with an empty log, in which case the
        // backup and restore fields are null and LastBackupRows is 0.
        return await conn.QueryFirstAsync<DataBackupStatusDto>(new CommandDefinition("""
SELECT b.utc AS "LastBackupUtc", b.by AS "LastBackupBy", coalesce(b.rows, 0) AS "LastBackupRows",
       EXISTS (SELECT 1 FROM datamaintenancelog WHERE action = 'beforeRestore') AS "HasBeforeRestore",
       r.utc AS "LastRestoreUtc", r.by AS "LastRestoreBy"
FROM (SELECT 1) one
LEFT JOIN (SELECT * FROM datamaintenancelog WHERE action = 'backup' ORDER BY logid DESC LIMIT 1) b ON true
LEFT JOIN (SELECT * FROM datamaintenancelog WHERE action = 'restore' ORDER BY logid DESC LIMIT 1) r ON true
""", cancellationToken: ct));
    }

    public async Task<DataBackupResultDto> BackupAsync(string userName, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await using var tx = await DataTables.BeginLockedAsync(conn, ct);
        // Replaces any earlier backup with the current data.
        var tables = await DataTables.CopyOutAsync(conn, "backup", tx, ct);
        await DataTables.LogAsync(conn, "backup", userName, tables.Sum(t => t.Rows), tx, ct);
        await tx.CommitAsync(ct);
        return new DataBackupResultDto { Source = "backups", Tables = tables, TotalRows = tables.Sum(t => t.Rows), By = userName, Utc = DateTime.UtcNow };
    }

    public async Task<DataBackupResultDto> RestoreAsync(DataBackupSource source, string userName, CancellationToken ct)
    {
        // A before_restore source reads that schema and checks for a beforeRestore log row;
        // anything else uses backup.
        var (schema, action) = source == DataBackupSource.BeforeRestore ? ("before_restore", "beforeRestore") : ("backup", "backup");
        await using var conn = _pg.Create();
        await using var tx = await DataTables.BeginLockedAsync(conn, ct);
        // Whether a saved set exists is judged from the log, not from the schema itself.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT EXISTS (SELECT 1 FROM datamaintenancelog WHERE action = @action)", new { action }, tx, cancellationToken: ct)))
            throw new InvalidOperationException("There is no saved set to restore from.");
        // Move the chosen set aside first, so restoring from before_restore can itself be saved over.
        await conn.ExecuteAsync(new CommandDefinition("DROP SCHEMA IF EXISTS restore_source CASCADE; ALTER SCHEMA " + (schema == "backup" ? "backup" : "before_restore") + " RENAME TO restore_source", transaction: tx, cancellationToken: ct));
        // When restoring from backup, backup is rebuilt from the renamed copy so it is still there
        // afterwards. Restoring from before_restore does not rebuild it, so the two sets swap: the
        // data that was current becomes the new before_restore, and the old before_restore becomes
        // public.
        if (schema == "backup") await conn.ExecuteAsync(new CommandDefinition("CREATE SCHEMA backup; " +
            "DO $$ DECLARE t text; BEGIN FOR t IN SELECT table_name FROM information_schema.tables WHERE table_schema = 'restore_source' LOOP " +
            "EXECUTE format('CREATE TABLE backup.%I AS TABLE restore_source.%I', t, t); END LOOP; END $$", transaction: tx, cancellationToken: ct));
        // The current public data is saved to a fresh before_restore and logged before the tables
        // are emptied, so the restore can itself be undone.
        var current = await DataTables.CopyOutAsync(conn, "before_restore", tx, ct);
        await DataTables.LogAsync(conn, "beforeRestore", userName, current.Sum(t => t.Rows), tx, ct);
        await DataTables.TruncateAsync(conn, current, tx, ct);
        // Only tables that also exist in public are restored.
        var tables = await DataTables.CountAsync(conn, "restore_source", tx, ct);
        // Tables are filled parents first, so each foreign key finds its row.
        var edges = (await conn.QueryAsync<(string Child, string Parent)>(new CommandDefinition(
            "SELECT conrelid::regclass::text, confrelid::regclass::text FROM pg_constraint WHERE contype = 'f' AND connamespace = 'public'::regnamespace",
            transaction: tx, cancellationToken: ct))).ToList();
        // Each pass takes the first pending table with no foreign key to another still-pending
        // table, ignoring self references. With a cycle, none qualifies and the first pending
        // table is taken. For orders referencing customers, customers is placed first and orders
        // after it.
        var pending = tables.ToList();
        var ordered = new List<DataTableCountDto>();
        while (pending.Count > 0)
        {
            var next = pending.FirstOrDefault(t => !edges.Any(e => e.Child == t.Table && e.Parent != t.Table && pending.Any(p => p.Table == e.Parent))) ?? pending[0];
            ordered.Add(next);
            pending.Remove(next);
        }
        foreach (var t in ordered)
        {
            // OVERRIDING SYSTEM VALUE keeps the saved identity values even for identity columns
            // generated always. Columns are matched by position, which CREATE TABLE AS keeps.
            var sql = await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT format('INSERT INTO public.%I OVERRIDING SYSTEM VALUE SELECT * FROM restore_source.%I', @name, @name)", new { name = t.Table }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(sql!, transaction: tx, cancellationToken: ct));
        }
        // The renamed copy is dropped, so only backup and before_restore remain as saved sets.
        await conn.ExecuteAsync(new CommandDefinition("DROP SCHEMA restore_source CASCADE", transaction: tx, cancellationToken: ct));
        await DataTables.LogAsync(conn, "restore", userName, tables.Sum(t => t.Rows), tx, ct);
        // The rename, the copies, the truncate and the refill all commit at once; a failure before
        // this rolls every step back.
        await tx.CommitAsync(ct);
        // Source is the log action name, backup or beforeRestore.
        return new DataBackupResultDto { Source = action, Tables = tables, TotalRows = tables.Sum(t => t.Rows), By = userName, Utc = DateTime.UtcNow };
    }
}
