/*
 * Keeps connector state and staged data in PostgreSQL through one repository whose only fields are
 * a connection factory and a process timeout, and each public method opens its own pooled
 * connection. Sign-in settings come from global properties read through GlobalAsync, and the daily
 * claim is a single statement run under an advisory lock. The run log expects rows to be created
 * by InitRunEndpointsAsync or StartRunAsync before UpdateProgressAsync and CompleteRunAsync, since
 * those two only update. Staged JSON is written per run and endpoint, listed by domain, narrowed
 * in one vetoable transaction, and then handed to stored functions while a second connection
 * samples progress. Billing usage for a period is deleted and reloaded by binary COPY in one
 * transaction.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;
using System.Linq;

namespace Persistence.Repository;

public sealed class M365StagingRepository : IM365StagingRepository
{
    /// <summary>
    /// Name of the global property that holds the last claimed day string; hashed with hashtext, it
    /// is also the advisory-lock key in TryClaimDayAsync.
    /// </summary>
    private const string ClaimProperty = "M365Connector-LastDay";
    private readonly PgConnectionFactory _pg;
    /// <summary>
    /// Command timeout for the long statements: the stored-function calls, the domain listing and
    /// filtering, and the Intune count. Run-log writes keep the driver default.
    /// </summary>
    private readonly int _processTimeoutSeconds;

    /// <summary>
    /// The setting is read once. A missing, non-numeric, zero or negative value gives 1800, so
    /// "abc" and "0" both yield 1800 while "600" yields 600.
    /// </summary>
    public M365StagingRepository(PgConnectionFactory pg, IConfiguration cfg)
    {
        _pg = pg;
        // Raised (default 300s): the new tenant config can make one endpoint's process step —
        // e.g. users, which fans app-role and license assignments out into association tables —
        // legitimately run past 5 minutes, and one slow step then 57014-aborted the whole run.
        // The endpoint-level web timeout still bounds lock holds and orchestration.
        _processTimeoutSeconds = int.TryParse(cfg["M365Connector:ProcessTimeoutSeconds"], out var s) && s > 0 ? s : 1800;
    }

    // Every db call runs on its own connection, opened at call time. Connections are cheap
    // pooled objects: pooling keeps a reused connection's prepared-statement caches warm, while
    // the force flag discards connections opened before an import-pipe data swap (see
    // PgConnectionFactory). One shared long-lived connection here could never be discarded.
    private NpgsqlConnection NewConn() => _pg.Create();

    /// <summary>
    /// All lookups share one connection. ServiceNow returns early. Any other type tries prefixed
    /// credentials, then unprefixed ones, and then may switch AuthMode to delegated for azure or
    /// M365.
    /// </summary>
    public async Task<MsTokenOptions> LoadTokenOptionsAsync(string connectorType, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);

        // ServiceNow never reads the tenant/client keys or the delegated settings. A blank
        // instance leaves TokenEndpoint null, and TenantId holds the raw instance value.
        if (string.Equals(connectorType, "servicenow", StringComparison.OrdinalIgnoreCase))
        {
            var instance = await GlobalAsync(conn, "ServiceNow_Name", ct);
            return new MsTokenOptions
            {
                ClientId = await GlobalAsync(conn, "ServiceNow_ClientID", ct),
                ClientSecret = await GlobalAsync(conn, "ServiceNow_ClientSecret", ct),
                ConnectorType = connectorType,
                // Instance X authenticates at https://X.service-now.com/oauth_token.do.
                TokenEndpoint = string.IsNullOrWhiteSpace(instance) ? null : $"https://{instance.Trim()}.service-now.com/oauth_token.do",
                TenantId = instance,
            };
        }

        // Per-connector credentials first: azure uses azure_tennantID / azure_client_id /
        // azure_CLIENT_SECRET, so an azure/ESS run tokens against the azure app rather than the
        // M365 default. Falls back to the unprefixed M365 properties (legacy M365 behaviour).
        string tenantId = "", clientId = "", clientSecret = "";
        // For M365 the three values stay empty here, so the unprefixed block below always runs for
        // it. For "azure" the names become azure_tennantID, azure_client_id and
        // azure_CLIENT_SECRET.
        if (!string.Equals(connectorType, "M365", StringComparison.OrdinalIgnoreCase))
        {
            tenantId = await GlobalAsync(conn, $"{connectorType}_tennantID", ct);
            clientId = await GlobalAsync(conn, $"{connectorType}_client_id", ct);
            clientSecret = await GlobalAsync(conn, $"{connectorType}_CLIENT_SECRET", ct);
        }
        // The fallback is all-or-nothing. If any one prefixed value is blank, all three are
        // overwritten with the unprefixed set, so the result never mixes values from two apps.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            tenantId = await GlobalAsync(conn, "tennantID", ct);
            clientId = await GlobalAsync(conn, "client_id", ct);
            clientSecret = await GlobalAsync(conn, "CLIENT_SECRET", ct);
        }
        // AuthMode keeps the DTO's default unless one of the two checks below sets it to
        // "delegated".
        var options = new MsTokenOptions { TenantId = tenantId, ClientId = clientId, ClientSecret = clientSecret, ConnectorType = connectorType };
        // An Azure policy blocks app-only / service principals in this org, so the Azure values imported
        // from Script 8 are to be "logged in by one of us, delegated". With no app credentials and the
        // Script 8 sign-in recorded, authenticate that user with device-code delegation instead of client
        // credentials. Legacy/app provisioning still wins whenever those values exist.
        if (string.Equals(connectorType, "azure", StringComparison.OrdinalIgnoreCase) && !options.IsConfigured)
        {
            var user = await GlobalAsync(conn, "azure_signed_in_by", ct);
            var azureState = await GlobalAsync(conn, "azure_delegated_state", ct);
            var msMethod = await GlobalAsync(conn, "MS_delegated_method", ct);
            // Either a recorded signer alone is enough, or both state "available" and method
            // "device" together (case-insensitive). State "available" with any other method does
            // not switch.
            if (!string.IsNullOrWhiteSpace(user) || (string.Equals(azureState, "available", StringComparison.OrdinalIgnoreCase) && string.Equals(msMethod, "device", StringComparison.OrdinalIgnoreCase)))
                options.AuthMode = "delegated";
        }
        // M365 follows the authentication choice made on the Azure screen: the shared
        // MS_auth_type = "delegated" selects delegated sign-in; otherwise M365 uses client
        // credentials. Azure's own delegated path is the IsConfigured-false fallback above, while
        // M365 never goes delegated on its own — that would silently shadow its client-credential
        // connector_data permission — so for M365 it is purely this MS_auth_type-driven.
        if (string.Equals(connectorType, "M365", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(await GlobalAsync(conn, "MS_auth_type", ct), "delegated", StringComparison.OrdinalIgnoreCase))
            options.AuthMode = "delegated";
        return options;
    }

    /// <summary>
    /// Returns true only for the first caller that records a given day string. Every later call
    /// with the same string gets false until ReleaseDayClaimAsync clears the value. The comparison
    /// is plain text, so callers must format today the same way each time.
    /// </summary>
    public async Task<bool> TryClaimDayAsync(string today, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // The transaction is what keeps pg_advisory_xact_lock held across the claim statement. The
        // lock is released only at commit.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Serialize the read-claim-write sequence across instances and concurrent requests
        // (advisory lock keyed off the property name; released automatically at commit).
        await using (var lockCmd = new NpgsqlCommand(
            "SELECT pg_advisory_xact_lock(hashtext(@name)::bigint)", conn, tx))
        {
            lockCmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = ClaimProperty });
            await lockCmd.ExecuteNonQueryAsync(ct);
        }

        // cur reads the stored value; upd overwrites it only when it differs (NULL counts as '');
        // ins creates the row when none exists; del prunes run-log rows older than 90 days only
        // when this call won. For example, if the stored value already equals @today, upd matches
        // nothing and ins is skipped because cur has a row, so the sum is 0 and the caller loses.
        await using var cmd = new NpgsqlCommand(@"
            WITH cur AS (
                SELECT propertyid, propertyvalue
                FROM   systemglobalproperties
                WHERE  propertyname = @name
                LIMIT 1
            ),
            upd AS (
                UPDATE systemglobalproperties s
                   SET propertyvalue = @today
                  FROM cur
                 WHERE s.propertyid = cur.propertyid
                   AND coalesce(cur.propertyvalue, '') <> @today
                RETURNING 1
            ),
            ins AS (
                INSERT INTO systemglobalproperties (propertyname, propertyvalue)
                SELECT @name, @today
                WHERE NOT EXISTS (SELECT 1 FROM cur)
                RETURNING 1
            ),
            del AS (
                DELETE FROM a_m365runlog
                WHERE (EXISTS (SELECT 1 FROM upd) OR EXISTS (SELECT 1 FROM ins))
                  AND startedutc < (now() at time zone 'utc') - interval '90 days'
            )
            SELECT (SELECT count(*) FROM upd) + (SELECT count(*) FROM ins)", conn, tx);
        cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = ClaimProperty });
        cmd.Parameters.Add(new NpgsqlParameter("@today", NpgsqlDbType.Text) { Value = today });
        // The sum of two count(*) values is bigint, hence ToInt64. The result is 1 on a win and 0
        // otherwise.
        var won = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));

        await tx.CommitAsync(ct);
        return won > 0;
    }

    /// <summary>
    /// After this runs, the next TryClaimDayAsync wins again for the same day, because the stored
    /// '' differs from any non-empty today. The value bypasses GlobalSecretProtector, unlike
    /// SetGlobalPropertyAsync.
    /// </summary>
    public async Task ReleaseDayClaimAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Empty value is a legal state, kept that way.
        await using var cmd = new NpgsqlCommand("SELECT setglobalproperty(@name, @value)", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = ClaimProperty });
        cmd.Parameters.Add(new NpgsqlParameter("@value", NpgsqlDbType.Text) { Value = "" });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Dapper runs the INSERT once per element of the list, giving one row per endpoint, each
    /// stamped with its own now(). With no endpoints, it returns before opening a connection.
    /// </summary>
    public async Task InitRunEndpointsAsync(Guid runId, IEnumerable<string> endpoints, CancellationToken ct = default)
    {
        // Materialised so the enumerable is read only once and its count can be checked.
        var rows = endpoints.Select(e => new { RunId = runId, Endpoint = e }).ToList();
        if (rows.Count == 0) return;
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO a_m365runlog (runid, endpoint, startedutc, source)
VALUES (@RunId, @Endpoint, (now() at time zone 'utc'), 'connector');",
            rows, cancellationToken: ct));
    }

    /// <summary>
    /// An existing (runid, endpoint) row has every result and progress column reset, so a restarted
    /// endpoint reads as running again. The INSERT fires only when the UPDATE touched no row, so
    /// repeat calls reuse one row.
    /// </summary>
    public async Task StartRunAsync(Guid runId, string endpoint, CancellationToken ct = default, string source = "connector")
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            @"WITH upd AS (
    UPDATE a_m365runlog
       SET startedutc = (now() at time zone 'utc'), finishedutc = NULL,
           success = NULL, rowcountout = NULL, error = NULL,
           progresscurrent = NULL, progresstotal = NULL, source = @Source
     WHERE runid = @RunId AND endpoint = @Endpoint
    RETURNING 1
)
INSERT INTO a_m365runlog (runid, endpoint, startedutc, source)
SELECT @RunId, @Endpoint, (now() at time zone 'utc'), @Source
WHERE NOT EXISTS (SELECT 1 FROM upd);",
            new { RunId = runId, Endpoint = endpoint, Source = source }, cancellationToken: ct));
    }

    /// <summary>
    /// Example: with 40 stored, reporting 30 changes nothing and 50 writes both 50 and the new
    /// total. The total therefore moves only when current advances. A pair with no row is silently
    /// ignored.
    /// </summary>
    public async Task UpdateProgressAsync(Guid runId, string endpoint, int current, int total, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Monotonic (never move backwards) and scoped to this run so a late callback from a
        // superseded/cancelled run cannot clobber a newer run's progress.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE a_m365runlog
SET progresscurrent = @Current, progresstotal = @Total
WHERE runid = @RunId AND endpoint = @Endpoint
  AND (progresscurrent IS NULL OR progresscurrent < @Current);",
            new { RunId = runId, Endpoint = endpoint, Current = current, Total = total }, cancellationToken: ct));
    }

    /// <summary>
    /// A null success is stored as NULL, meaning the outcome is undecided, and a null error is
    /// passed explicitly as DBNull. Only an existing row is updated, so a pair never started leaves
    /// no record.
    /// </summary>
    public async Task CompleteRunAsync(Guid runId, string endpoint, bool? success, int rowCount, string? error, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE a_m365runlog
SET finishedutc = (now() at time zone 'utc'),
    success     = @Success,
    rowcountout = @RowCount,
    error       = @Error
WHERE runid = @RunId AND endpoint = @Endpoint;",
            new { RunId = runId, Endpoint = endpoint, Success = success, RowCount = rowCount, Error = (object?)error ?? DBNull.Value }, cancellationToken: ct));
    }

    /// <summary>
    /// One statement does both jobs. del drops this endpoint's JSON from every other run, and the
    /// insert adds or overwrites this run's row. ON CONFLICT needs a unique index on (runid,
    /// endpoint), and the rows del removes have other run ids, so they never collide with the new
    /// row.
    /// </summary>
    public async Task InsertGraphJsonAsync(Guid runId, string endpoint, string json, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Delete any prior run's JSON for this endpoint first
        await conn.ExecuteAsync(new CommandDefinition(
            @"WITH del AS (
    DELETE FROM stg_graphjson WHERE endpoint = @Endpoint AND runid <> @RunId
)
INSERT INTO stg_graphjson (runid, endpoint, jsonvalue)
VALUES (@RunId, @Endpoint, @Json)
ON CONFLICT (runid, endpoint) DO UPDATE SET jsonvalue = EXCLUDED.jsonvalue;",
            new { RunId = runId, Endpoint = endpoint, Json = json }, cancellationToken: ct));
    }

    /// <summary>
    /// Returns null when nothing was staged for this run and endpoint.
    /// </summary>
    public async Task<string?> GetGraphJsonAsync(Guid runId, string endpoint, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Returns the stored JSON text as it is.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT jsonvalue FROM stg_graphjson
WHERE runid = @RunId AND endpoint = @Endpoint;",
            new { RunId = runId, Endpoint = endpoint }, cancellationToken: ct));
    }

    // The UPN domain, empty for a principal without one. Written once, embedded into every
    // clean-up UPDATE: a guest stored as name_customer_com#Ext#@org.onmicrosoft.com must
    // read as org.onmicrosoft.com, matching what the dropdown offered.
    private static string DomainOf(string textExpr) =>
        $"(CASE WHEN position('@' in btrim({textExpr})) > 0 " +
        $"THEN lower(btrim(regexp_replace(btrim({textExpr}), '^.*@', ''))) ELSE '' END)";

    public async Task<List<ImportFilterValueDto>> GetStagedUserDomainsAsync(Guid runId, CancellationToken ct = default)
    {
        var sql =
            "SELECT d AS \"Value\", count(*)::int AS \"Count\"\r\n" +
            $"FROM (SELECT {DomainOf("coalesce(e->>'userPrincipalName', '')")} AS d\r\n" +
            "      FROM stg_graphjson s, jsonb_array_elements(s.jsonvalue::text::jsonb) e\r\n" +
            "      WHERE s.runid = @RunId AND s.endpoint = 'users') x\r\n" +
            "GROUP BY d\r\n" +
            "ORDER BY count(*) DESC, d;";

        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        var rows = await conn.QueryAsync<ImportFilterValueDto>(new CommandDefinition(
            sql, new { RunId = runId }, commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Runs each endpoint's narrowing UPDATE in one transaction, collecting row counts before and
    /// after. The caller's veto then sees all the counts before anything commits.
    /// </summary>
    public async Task<List<M365DomainFilterOutcomeDto>> FilterStagedRunByDomainAsync(
        Guid runId, IReadOnlyCollection<string> domains, Func<IReadOnlyList<M365DomainFilterOutcomeDto>, string?> veto, CancellationToken ct = default)
    {
        // Null entries become '', and '' matches principals without an '@' in UpnFilterSql,
        // because DomainOf yields '' for them. An empty collection makes ANY false for every
        // element, so each filtered array becomes '[]'.
        var keep = domains.Select(d => (d ?? "").Trim().ToLowerInvariant()).Distinct().ToArray();

        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // The transaction is disposed in the finally block rather than by a using declaration. Any
        // exception before commit ends in DisposeAsync, which rolls the changes back.
        var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // licenseDetails is reduced to the kept users' own rows (msid = users[i].id), plus
            // rows whose msid is a UPN in one of the kept domains.
            var licenseDetailsUpdate =
                "UPDATE stg_graphjson s\r\n" +
                "SET jsonvalue = coalesce((SELECT jsonb_agg(a.e ORDER BY a.o)\r\n" +
                "                          FROM jsonb_array_elements(s.jsonvalue::text::jsonb) WITH ORDINALITY a(e, o)\r\n" +
                "                          WHERE lower(a.e->>'msid') IN (\r\n" +
                "                                    SELECT lower(u->>'id')\r\n" +
                "                                    FROM stg_graphjson su, jsonb_array_elements(su.jsonvalue::text::jsonb) u\r\n" +
                "                                    WHERE su.runid = @RunId AND su.endpoint = 'users')\r\n" +
                "                             OR (position('@' in coalesce(a.e->>'msid', '')) > 0\r\n" +
                $"                                 AND {DomainOf("coalesce(a.e->>'msid', '')")} = ANY(@Domains))), '[]'::jsonb)::text\r\n" +
                "WHERE s.runid = @RunId AND s.endpoint = 'licenseDetails'\r\n" +
                "RETURNING jsonb_array_length(s.jsonvalue::text::jsonb);";

            var outcomes = new List<M365DomainFilterOutcomeDto>();
            // Order matters here: users is narrowed first, so the licenseDetails subquery, running
            // in the same transaction, sees only the kept users' ids.
            foreach (var (endpoint, update) in new[]
            {
                ("users", UpnFilterSql("users")),
                ("licenseDetails", licenseDetailsUpdate),
                ("activeUserDetail", UpnFilterSql("activeUserDetail")),
                ("appUserDetail", UpnFilterSql("appUserDetail")),
            })
            {
                // Read inside the transaction so it reflects the earlier endpoints' updates. It is
                // null when the endpoint has no row for this run.
                var before = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    "SELECT jsonb_array_length(jsonvalue::text::jsonb) FROM stg_graphjson WHERE runid = @RunId AND endpoint = @Endpoint",
                    new { RunId = runId, Endpoint = endpoint }, transaction: tx, commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
                if (before is null) continue; // endpoint not staged this run
                // The count comes from RETURNING after the update; a missing value becomes 0.
                var after = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    update, new { RunId = runId, Domains = keep }, transaction: tx, commandTimeout: _processTimeoutSeconds, cancellationToken: ct)) ?? 0;
                outcomes.Add(new M365DomainFilterOutcomeDto { Endpoint = endpoint, Before = before.Value, After = after });
            }

            // Single authority (shared with the DB pipe's GraphJsonSafetyGate): the caller's
            // reason is raised after the rollback, where nothing has been applied.
            var vetoReason = veto(outcomes);
            // Example: if veto returns "x" for users 120→0, the whole transaction is undone and
            // the exception message is "x".
            if (vetoReason is not null)
            {
                // CancellationToken.None lets the rollback run even when ct is already cancelled.
                await tx.RollbackAsync(CancellationToken.None);
                throw new InvalidOperationException(vetoReason);
            }

            await tx.CommitAsync(ct);
            return outcomes;
        }
        finally
        {
            // After a commit this does nothing more. On any exception path it rolls back the
            // uncommitted updates.
            await tx.DisposeAsync();
        }
    }

    // Visio/Project activity summaries staged beside the M365 data. One template for both
    // tables; membership-checked so no table name is ever interpolated unvalidated.
    private static readonly string[] OptionalActivityTables = ["tmp_visio_activity", "tmp_project_activity"];

    // Returns null when the table is absent (Visio/Project not selected that import).
    public async Task<int?> GetOptionalActivityRowsAsync(string sourceTable, CancellationToken ct = default)
    {
        // A name outside the allow-list throws ArgumentException before any connection opens.
        // to_regclass returns NULL for a missing table, and the 42P01 catch covers a table dropped
        // between the check and the count.
        var table = OptionalActivityTable(sourceTable);
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"SELECT to_regclass('public.{table}') IS NOT NULL", cancellationToken: ct));
        if (!exists) return null;
        try
        {
            return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                $"SELECT count(*)::int FROM public.{table}", cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == "42P01")
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the table lacks a userprincipalname column or does not exist. Otherwise it
    /// returns the row count before and the count remaining after deleting rows outside the kept
    /// domains.
    /// </summary>
    public async Task<(int Before, int After)?> FilterOptionalActivityByDomainAsync(
        string sourceTable, IReadOnlyCollection<string> domains, CancellationToken ct = default)
    {
        var table = OptionalActivityTable(sourceTable);
        // Normalised the same way as in FilterStagedRunByDomainAsync, so '' keeps rows whose UPN
        // has no '@'.
        var keep = domains.Select(d => (d ?? "").Trim().ToLowerInvariant()).Distinct().ToArray();

        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // PK is user only (design decision: domains predominantly disjoint):
        // a collision between two kept domains' rows is not expected; should one ever
        // appear the load fails on the duplicate key rather than silently merging.
        var hasUpn = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM information_schema.columns\r\n" +
            "               WHERE table_schema = 'public' AND table_name = @Table AND column_name = 'userprincipalname');",
            new { Table = table }, cancellationToken: ct));
        if (!hasUpn) return null; // absent or shipped without the column: nothing to narrow by
        // Count and delete share a transaction, so the delete commits or fails as one unit.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var before = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            $"SELECT count(*)::int FROM public.{table}",
            transaction: tx, commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
        // ExecuteAsync returns the number of deleted rows. For example, 500 before and 120 deleted
        // gives (500, 380).
        var after = await conn.ExecuteAsync(new CommandDefinition(
            $"DELETE FROM public.{table} WHERE NOT ({DomainOf("coalesce(userprincipalname::text, '')")} = ANY(@Domains))",
            new { Domains = keep }, transaction: tx, commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return (before, before - after);
    }

    /// <summary>
    /// Returns the first column of the function's first row as an int, or 0 for NULL or no row.
    /// With a progress callback, a sampler connection runs alongside the call.
    /// </summary>
    public async Task<int> ProcessRunAsync(Guid runId, CancellationToken ct = default,
        Action<string, int, int>? onProgress = null)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);

        // While the stored function runs, the only thing any statement can do is wait, and a
        // wait emits nothing, and a snapshot read cannot see another transaction's tuples
        // mid-flight. So a sampler on a second connection polls the backend's application_name
        // every two seconds and reports each "M365 index/total label" it finds.
        var backendPid = 0;
        // The backend pid is fetched only when a callback exists. A pid of 0 means no poller
        // starts.
        if (onProgress is not null)
        {
            await using var pidCmd = new NpgsqlCommand("SELECT pg_backend_pid()", conn);
            backendPid = Convert.ToInt32(await pidCmd.ExecuteScalarAsync(ct));
        }

        // Linked to ct so that caller cancellation stops the poller too, alongside the explicit
        // cancel once the function returns.
        using var pollerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var poller = backendPid == 0 ? Task.CompletedTask : PollProgressAsync(backendPid, onProgress!, pollerCts.Token);
        try
        {
            await using var cmd = new NpgsqlCommand("SELECT * FROM connector_processrun(@RunId)", conn)
            {
                CommandTimeout = _processTimeoutSeconds,
            };
            cmd.Parameters.Add(new NpgsqlParameter("@RunId", NpgsqlDbType.Uuid) { Value = runId });
            // Blocks until the stored function returns or _processTimeoutSeconds elapses.
            var result = await cmd.ExecuteScalarAsync(ct);
            return result is null or DBNull ? 0 : Convert.ToInt32(result);
        }
        finally
        {
            // The poller's exceptions are swallowed, so it can never replace the function's result
            // or its exception.
            pollerCts.Cancel();
            try { await poller; } catch { /* connection error at teardown — nothing to report from a poller */ }
        }
    }

    // Display labels for the import's process steps, in input order, parsed from the
    // currently installed stored function's own 'M365 k/n <label>' markers so the panel's
    // rows can never drift from what actually runs. Empty list = unknowable, and the client
    // falls back to its cached note.
    public async Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default)
    {
        // Reads the function body text from pg_proc with a 10-second timeout. A missing function
        // gives "" and therefore an empty list.
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT prosrc FROM pg_proc WHERE proname = 'o365_processdata_fromstaging' LIMIT 1", conn)
        {
            CommandTimeout = 10,
        };
        var source = await cmd.ExecuteScalarAsync(ct) as string ?? "";
        return ParseSectionLabels(source);
    }

    // Format-coupled to the function body by design: 'M365 <k>/<n> <label>'.
    private static readonly System.Text.RegularExpressions.Regex SectionLabel =
        new(@"'M365\s+(\d+)/(\d+)\s+([^']+)'", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Example: markers 'M365 1/3 Users', 'M365 2/3 Licenses' and 'M365 3/3 Apps' give [Users,
    /// Licenses, Apps]. A repeated index keeps the later label, so 1/3, 1/3, 3/3 leaves two entries
    /// and returns empty. With 0/2 and 2/2 the count matches, but index 1 is missing, so that also
    /// returns empty.
    /// </summary>
    public static IReadOnlyList<string> ParseSectionLabels(string source)
    {
        // A total that changes between markers, a count that does not match the total, or a
        // missing index makes the read unknowable (empty list).
        var byIndex = new SortedDictionary<int, string>();
        var total = 0;
        foreach (System.Text.RegularExpressions.Match m in SectionLabel.Matches(source ?? ""))
        {
            // A number too large for int fails TryParse, and that marker is skipped rather than
            // ending the read.
            if (!int.TryParse(m.Groups[1].Value, out var idx) || !int.TryParse(m.Groups[2].Value, out var t)) continue;
            if (total != 0 && t != total) return Array.Empty<string>(); // n changed mid-read: unknowable
            total = t;
            byIndex[idx] = m.Groups[3].Value.Trim();
        }
        // No markers at all leaves total at 0 and gives an empty list.
        if (total == 0 || byIndex.Count != total) return Array.Empty<string>();
        for (var i = 1; i <= total; i++)
            if (!byIndex.ContainsKey(i)) return Array.Empty<string>();
        // SortedDictionary enumerates in index order, so labels come out as step 1 to n.
        return byIndex.Values.ToList();
    }

    /// <summary>
    /// Anchored to the whole application_name. Example: "M365 4/12 Licenses" yields label
    /// "Licenses", 4, 12.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ProgressLabel =
        new(@"^M365\s+(\d+)/(\d+)\s+(.+)$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // onProgress(label, current, total) is invoked on the polling thread whenever
    // application_name changes; Exception is swallowed (a page-load query momentarily
    // contending for a lock must not abort the import it is observing).
    private async Task PollProgressAsync(int backendPid, Action<string, int, int> onProgress, CancellationToken ct)
    {
        // Holds the last non-empty name seen, so an unchanged name never re-fires the callback. A
        // non-matching name is still recorded here.
        var last = "";
        try
        {
            // A second connection is needed because the first is busy running the stored function
            // and cannot issue another command meanwhile.
            await using var conn = NewConn();
            await conn.OpenAsync(ct);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var cmd = new NpgsqlCommand(
                        "SELECT application_name FROM pg_stat_activity WHERE pid = @pid", conn)
                    {
                        CommandTimeout = 10,
                    };
                    cmd.Parameters.Add(new NpgsqlParameter("@pid", NpgsqlDbType.Integer) { Value = backendPid });
                    var app = await cmd.ExecuteScalarAsync(ct) as string ?? "";
                    // An empty result, as when the pid has left pg_stat_activity, is ignored and
                    // leaves last untouched.
                    if (app.Length > 0 && app != last)
                    {
                        last = app;
                        var m = ProgressLabel.Match(app);
                        // A zero total such as "M365 0/0 x" is dropped, so the callback never
                        // receives a total of 0.
                        if (m.Success
                            && int.TryParse(m.Groups[1].Value, out var cur)
                            && int.TryParse(m.Groups[2].Value, out var total)
                            && total > 0)
                            onProgress(m.Groups[3].Value.Trim(), cur, total);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { /* transient — keep polling */ }
                // The delay observes ct, so cancellation ends the wait at once and exits through
                // the outer OperationCanceledException catch.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
        catch (OperationCanceledException) { /* run finished */ }
        catch { /* connection-level failure: the import itself will surface any real error */ }
    }

    /// <summary>
    /// Same pattern as ProcessRunAsync without the progress sampler. It returns the first column as
    /// an int, or 0 for NULL.
    /// </summary>
    public async Task<int> ProcessSecurityRunAsync(Guid runId, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT * FROM connector_process_security(@RunId)", conn)
        {
            CommandTimeout = _processTimeoutSeconds,
        };
        cmd.Parameters.Add(new NpgsqlParameter("@RunId", NpgsqlDbType.Uuid) { Value = runId });
        var result = await cmd.ExecuteScalarAsync(ct);
        return result is null or DBNull ? 0 : Convert.ToInt32(result);
    }

    /// <summary>
    /// The column name is quoted as "source".
    /// </summary>
    public async Task<long> CountIntuneInstallsAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Counts the installations whose source carries the 'Intune' key (jsonb key-exists
        // operator ?).
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT count(*) FROM appastasis WHERE ""source"" ? 'Intune'", commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
    }

    /// <summary>
    /// A missing property reaches Unprotect as an empty string, not null.
    /// </summary>
    public async Task<string?> GetGlobalPropertyAsync(string name, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        return await GlobalAsync(conn, name, ct);
    }

    /// <summary>
    /// Protect receives the property name along with the value, and the protected text is passed to
    /// setglobalproperty.
    /// </summary>
    public async Task SetGlobalPropertyAsync(string name, string value, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Protected before storing; reads decrypt transparently (GetGlobalPropertyAsync
        // and GlobalAsync).
        var stored = Persistence.Configuration.GlobalSecretProtector.Protect(name, value);
        await using var cmd = new NpgsqlCommand("SELECT setglobalproperty(@name, @value)", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = name });
        cmd.Parameters.Add(new NpgsqlParameter("@value", NpgsqlDbType.Text) { Value = stored });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// ROW_NUMBER keeps one row per endpoint, the one with the latest startedutc across all runs.
    /// rowcountout is aliased to "rowcount" for the DTO mapping.
    /// </summary>
    public async Task<List<ConnectorEndpointStatusDto>> GetLatestEndpointStatusAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        var rows = await conn.QueryAsync<ConnectorEndpointStatusDto>(new CommandDefinition(
            @"SELECT endpoint, startedutc, finishedutc, success, rowcountout AS ""rowcount"", error,
       progresscurrent, progresstotal, source::text AS source
FROM (
    SELECT *, ROW_NUMBER() OVER (PARTITION BY endpoint ORDER BY startedutc DESC) AS rn
    FROM a_m365runlog
) x
WHERE rn = 1;", cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// take is clamped to 1..500, so 0 or a negative value returns one row and 10000 returns 500.
    /// </summary>
    public async Task<List<ConnectorRunRowDto>> GetRecentRunsAsync(int take, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        var rows = await conn.QueryAsync<ConnectorRunRowDto>(new CommandDefinition(
            @"SELECT runid, endpoint, startedutc, finishedutc, success, rowcountout, error
FROM a_m365runlog
ORDER BY startedutc DESC
LIMIT @Take;", new { Take = Math.Clamp(take, 1, 500) }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Unlike GetLatestEndpointStatusAsync, this query selects no source column, so the DTO's
    /// Source keeps its default.
    /// </summary>
    public async Task<List<ConnectorEndpointStatusDto>> GetRunEndpointsAsync(Guid runId, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        var rows = await conn.QueryAsync<ConnectorEndpointStatusDto>(new CommandDefinition(
            @"SELECT endpoint, startedutc, finishedutc, success, rowcountout AS ""rowcount"", error,
       progresscurrent, progresstotal
FROM a_m365runlog
WHERE runid = @RunId
ORDER BY endpoint;", new { RunId = runId }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// DISTINCT covers all three columns, so one guid with two display names appears twice.
    /// </summary>
    public async Task<List<O365SkuLookupDto>> GetO365SkuLookupAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        var rows = await conn.QueryAsync<O365SkuLookupDto>(new CommandDefinition(
            @"SELECT DISTINCT
       product_display_name AS ""ProductDisplayName"",
       guid                 AS ""SkuId"",
       string_id            AS ""SkuPartNumber""
FROM a_o365servicesfrendlynames
WHERE guid IS NOT NULL;", cancellationToken: ct));
        return rows.ToList();
    }

    // Atomic: a crash between the DELETE and the end of the COPY rolls both back, so a
    // failed load can never empty the period.
    public async Task ReplaceDailyUsageMonthAsync(string subscriptionId, DateTime billingPeriodStart, System.Data.DataTable rows, CancellationToken ct = default)
    {
        // The delete and the COPY share one connection and transaction, so a reader sees either
        // the old period or the new one.
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Uses a fixed 300-second timeout, not _processTimeoutSeconds.
        await using (var del = new NpgsqlCommand(
            "DELETE FROM azure_dailyusage WHERE subscriptionid = @Sub AND billingperiodstartdate = @Start", conn, tx)
        {
            CommandTimeout = 300,
        })
        {
            del.Parameters.Add(new NpgsqlParameter("@Sub", NpgsqlDbType.Text) { Value = subscriptionId });
            // .Date drops the time part, so any time on the period's first day matches the same
            // rows.
            del.Parameters.Add(new NpgsqlParameter("@Start", NpgsqlDbType.Date) { Value = billingPeriodStart.Date });
            await del.ExecuteNonQueryAsync(ct);
        }

        // A table with no columns or no rows commits only the delete, leaving the period empty.
        var cols = rows.Columns.Cast<System.Data.DataColumn>().ToList();
        if (cols.Count > 0 && rows.Rows.Count > 0)
        {
            // Column names are lowercased and quoted with embedded quotes doubled, so
            // "SubscriptionId" targets subscriptionid.
            var colList = string.Join(", ", cols.Select(c => "\"" + c.ColumnName.ToLowerInvariant().Replace("\"", "\"\"") + "\""));
            // DateTime maps to date and double to double precision. Every other CLR type is sent
            // under Text.
            var types = cols.Select(c => c.DataType == typeof(DateTime) ? NpgsqlDbType.Date
                : c.DataType == typeof(double) ? NpgsqlDbType.Double
                : NpgsqlDbType.Text).ToArray();
            // The COPY runs on the connection holding the open transaction, so it commits or rolls
            // back with the delete.
            await using var writer = await conn.BeginBinaryImportAsync($"COPY azure_dailyusage ({colList}) FROM STDIN (FORMAT BINARY)", ct);
            foreach (System.Data.DataRow dr in rows.Rows)
            {
                await writer.StartRowAsync(ct);
                for (var i = 0; i < cols.Count; i++)
                {
                    // Values are written by position i, matching cols and types. Both null and
                    // DBNull become SQL NULL.
                    if (dr[i] is null || dr[i] is DBNull)
                        await writer.WriteNullAsync(ct);
                    else
                        await writer.WriteAsync(dr[i]!, types[i], ct);
                }
            }
            // Without CompleteAsync, disposing the importer cancels the COPY and no rows are
            // written.
            await writer.CompleteAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Runs outside any transaction with the configured process timeout, and reads no result.
    /// </summary>
    public async Task ProcessAzureDailyUsageAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT azure_processdailyusage()", conn)
        {
            CommandTimeout = _processTimeoutSeconds,
        };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// A null or DBNull result becomes "" before Unprotect, so callers never receive null from this
    /// helper.
    /// </summary>
    private static async Task<string> GlobalAsync(NpgsqlConnection conn, string name, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT fnglobalproperty(@name) AS v", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = name });
        var v = await cmd.ExecuteScalarAsync(ct);
        var raw = v is null or DBNull ? "" : v.ToString() ?? "";
        return Persistence.Configuration.GlobalSecretProtector.Unprotect(name, raw);   // decrypt protected values
    }

    // Allow-listed against OptionalActivityTables, so no unlisted name reaches the SQL.
    private static string OptionalActivityTable(string sourceTable)
    {
        // Example: " TMP_Visio_Activity " normalises to tmp_visio_activity and passes; a null name
        // becomes "" and throws.
        var normalized = (sourceTable ?? "").Trim().ToLowerInvariant();
        if (!OptionalActivityTables.Contains(normalized))
            throw new ArgumentException($"'{sourceTable}' is not an optional activity table.", nameof(sourceTable));
        return normalized;
    }

    // Keeps only the rows whose userPrincipalName domain is among @Domains.
    internal static string UpnFilterSql(string endpoint)
        => $"UPDATE stg_graphjson s\r\n" +
           $"SET jsonvalue = coalesce((SELECT jsonb_agg(a.e ORDER BY a.o)\r\n                          FROM jsonb_array_elements(s.jsonvalue::text::jsonb) WITH ORDINALITY a(e, o)\r\n                          WHERE {DomainOf("coalesce(a.e->>'userPrincipalName', '')")} = ANY(@Domains)), '[]'::jsonb)::text\r\n" +
           $"WHERE s.runid = @RunId AND s.endpoint = '{endpoint}'\r\nRETURNING jsonb_array_length(s.jsonvalue::text::jsonb);";
}
