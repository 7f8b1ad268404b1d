/*
 * Reads and writes the settings behind an OS refresh planning screen. Each public method opens its
 * own PostgreSQL connection from the injected factory and runs Dapper queries over it. The target
 * release is read as two queries, a list of choices and one row of ids and counts, which are
 * merged into one result. Writing the target checks the id against the same build rule the choice
 * list uses, then stores it and blanks the legacy property in one transaction. Duplicating a
 * dashboard and creating a class first check their input in memory, then take a transaction-scoped
 * advisory lock so the uniqueness check and the insert cannot interleave with a second caller.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository
{
    /// <summary>
    /// Everything the Settings tab does: the Refresh OS target, the dashboard
    /// list, duplicating and renaming a dashboard, and the new-class call.
    /// </summary>
    public sealed class SettingsRepository : ISettingsRepository
    {
        /// <summary>
        /// Key under which the chosen os_id is stored as text; SetTargetOsAsync stores an empty
        /// string when no target is chosen.
        /// </summary>
        private const string TargetProperty = "RefreshOS:TargetOs";
        /// <summary>
        /// Older key that SetTargetOsAsync blanks whenever it holds a non-empty value.
        /// </summary>
        private const string LegacyTargetProperty = "RefreshOS:TargetBuild";
        /// <summary>
        /// Upper bound on the trimmed title length in both duplicate and rename, where a length of
        /// 0 is also refused; the error messages spell out 100 themselves.
        /// </summary>
        private const int DashboardTitleMax = 100;
        /// <summary>
        /// Upper bound on the trimmed class name length; the error message also spells out 100.
        /// </summary>
        private const int ClassNameMax = 100;

        /// <summary>
        /// Each method creates, opens and disposes its own connection from this factory, so no
        /// connection outlives a call.
        /// </summary>
        private readonly PgConnectionFactory _pg;

        public SettingsRepository(PgConnectionFactory pg) => _pg = pg;

        /// <summary>The collection ids are 0 on a database without those classes,
        /// so each link disables instead of erroring.</summary>
        public async Task<TargetOsSettingsDto> GetTargetOsAsync(CancellationToken ct = default)
        {
            await using var conn = _pg.Create();
            await conn.OpenAsync(ct);

            // Every os row with a whole-number Build, plus any with none,
            // newest first.
            const string choicesSql = """
WITH c AS (
    SELECT o.*, coalesce(o.buildnumber ~ '^[0-9]{1,9}$', false) AS has_build
    FROM   os o
    WHERE  coalesce(o.buildnumber ~ '^[0-9]{1,9}$', false) OR coalesce(o.buildnumber, '') = ''
)
SELECT c.os_id                                                    AS "Id",
       CASE WHEN c.has_build THEN c.buildnumber::text::int END    AS "Build",
       coalesce(c.os::text, '')                                   AS "Os",
       coalesce(c."version"::text, '')                            AS "Version",
       c.insupport                                                AS "InSupport",
       c.releasedate                                              AS "ReleaseDate",
       c.endofsupportdate                                         AS "EndOfSupport",
       NOT (c.has_build AND coalesce(c.releasedate <= current_date, false)) AS "Future",
       coalesce(c.newdevicesonly, false)                          AS "NewDevicesOnly"
FROM   c
ORDER  BY "Future" DESC, "Build" DESC NULLS FIRST, c.releasedate DESC NULLS FIRST, c.os_id DESC
""";
            // The build rule accepts 1 to 9 digits, so the largest value, 999999999, still fits
            // the int cast. A row with an empty build gets a null Build and Future true, because
            // has_build is false. Such rows sort first, then future releases, then released builds
            // from highest to lowest.
            var choices = (await conn.QueryAsync<TargetOsChoiceDto>(new CommandDefinition(
                choicesSql, cancellationToken: ct))).AsList();

            // AS MATERIALIZED makes the target function's result be computed once, although t is
            // read three times. A class id becomes 0 when its classref is absent. NotSorted is
            // null when t has no row, and otherwise the in-use count minus the devices in
            // v_refresh_os_device; for example, 500 minus 480 gives 20.
            const string sql = """
WITH t AS MATERIALIZED (SELECT * FROM cv_refresh_os_target())
SELECT (SELECT target_os_id FROM t)                                                     AS "TargetOsId",
       coalesce((SELECT chosen FROM t), false)                                          AS "Chosen",
       cv_refresh_os_default_target()                                                   AS "DefaultOsId",
       coalesce((SELECT collectionclassid FROM a_collectionclass
                  WHERE classref = 'REFRESH_OS' LIMIT 1), 0)                            AS "ClassId",
       coalesce((SELECT collectionclassid FROM a_collectionclass
                  WHERE classref = 'REFRESH_OS_READINESS' LIMIT 1), 0)                  AS "ReadinessClassId",
       (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_New')      AS "NewOs",
       (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_Old')      AS "OldOs",
       (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_Hardware') AS "NeedsHardware",
       (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_Apps')     AS "AppsNotReady",
       (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_OOS')      AS "OutOfScope",
       coalesce((SELECT collectionclassid FROM a_collectionclass
                  WHERE classref = 'MODELS' LIMIT 1), 0)                                AS "ModelsClassId",
       coalesce((SELECT collectionclassid FROM a_collectionclass
                  WHERE classref = 'DEVICE_MODEL_STATUS' LIMIT 1), 0)                   AS "ModelStatusClassId",
       (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'MODELS_OBSOLETE')     AS "ObsoleteModels",
       (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'DEVICE_MODEL_STATUS_Obsolete') AS "ObsoleteDevices",
       CASE WHEN NOT EXISTS (SELECT 1 FROM t) THEN NULL
            ELSE (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'DEVICESTATUS_INUSE')
               - (SELECT count(*)::int FROM v_refresh_os_device) END                    AS "NotSorted"
""";
            // The query has no FROM at its top level, so it always yields exactly one row, which
            // QuerySingleAsync needs.
            var res = await conn.QuerySingleAsync<TargetOsSettingsDto>(new CommandDefinition(sql, cancellationToken: ct));
            // QuerySingleAsync maps only the summary row, so the choice list read earlier is
            // attached here.
            res.Choices = choices;
            return res;
        }

        /// <summary>Stores the chosen os id, or empty for none, and clears the
        /// legacy build setting.</summary>
        public async Task SetTargetOsAsync(int? osId, CancellationToken ct = default)
        {
            await using var conn = _pg.Create();
            await conn.OpenAsync(ct);
            // Storing the new key and clearing the legacy key are committed together or not at
            // all.
            await using var tx = await conn.BeginTransactionAsync(ct);

            // A null osId skips the check and is stored as an empty string, meaning no target.
            if (osId is { } id)
            {
                // This is the same build rule as the choice list, so any offered id passes, while
                // an existing row with a build such as 10.0.1 is refused.
                var known = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
                    SELECT EXISTS (SELECT 1 FROM os WHERE os_id = @id
                                   AND (coalesce(buildnumber ~ '^[0-9]{1,9}$', false) OR coalesce(buildnumber, '') = ''))
                    """, new { id }, tx, cancellationToken: ct));

                if (!known)
                {
                    // Only a read has run so far, so nothing is written when this is thrown.
                    throw new ArgumentException("That release is not in the OS lifecycle list.");
                }
            }

            // An osId of 42 is stored as "42", and null as "".
            await conn.ExecuteAsync(new CommandDefinition("""
                SELECT setglobalproperty(@name, @value, 'String', 'Settings')
                """, new { name = TargetProperty, value = osId?.ToString() ?? "" }, tx, cancellationToken: ct));

            // A database may still carry the legacy build value. Clear it so
            // only the one just set applies.
            await conn.ExecuteAsync(new CommandDefinition("""
                SELECT setglobalproperty(@name, '', 'String', 'Settings')
                WHERE  coalesce(getglobalproperty(@name), '') <> ''
                """, new { name = LegacyTargetProperty }, tx, cancellationToken: ct));

            await tx.CommitAsync(ct);
        }

        /// <summary>Every dashboard, ordered by title.</summary>
        public async Task<List<SettingsDashboardDto>> GetDashboardsAsync(CancellationToken ct = default)
        {
            await using var conn = _pg.Create();
            await conn.OpenAsync(ct);

            // Rows sort by the lowercased title, or by the reference when the title is empty, with
            // the id breaking ties. A row with an empty title and the reference Sales therefore
            // sorts as sales.
            const string sql = """
SELECT brivelin_dashboardid               AS "Id",
       coalesce(title::text, '')        AS "Title",
       coalesce(reference::text, '')    AS "Reference",
       coalesce("type"::text, '')       AS "Type"
FROM   brivelin_dashboard
ORDER  BY lower(coalesce(nullif(title::text, ''), reference::text, '')), brivelin_dashboardid
""";
            return (await conn.QueryAsync<SettingsDashboardDto>(new CommandDefinition(
                sql, cancellationToken: ct))).AsList();
        }

        /// <summary>Copies a dashboard under a new title and reference, and can put
        /// it in a menu folder. The transaction keeps it whole, and an advisory
        /// lock stops two saves taking the same reference.</summary>
        public async Task<DashboardDuplicateResultDto?> DuplicateDashboardAsync(int sourceId, DashboardDuplicateRequest req, CancellationToken ct = default)
        {
            // Null becomes empty and both values are trimmed before checking, so surrounding
            // spaces are neither counted nor stored.
            var title = (req.Title ?? "").Trim();
            var reference = (req.Reference ?? "").Trim();

            // Refuses an empty title and any title of 101 or more characters.
            if (title.Length is > DashboardTitleMax or 0)
            {
                throw new ArgumentException("Give the copy a title of up to 100 characters.");
            }

            // A single letter A fails, 3Q fails for starting with a digit, and Q3_Review passes.
            if (!RefPattern.IsMatch(reference))
            {
                throw new ArgumentException("The reference must start with a letter and use only letters, numbers and underscores (2 to 60 characters).");
            }

            // The comparison ignores case, so Editor and EDITOR are refused too.
            if (reference.Equals("editor", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("\"editor\" cannot be used as a reference.");
            }

            await using var conn = _pg.Create();
            await conn.OpenAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            // The lock key comes from one fixed string, so every duplicate waits on every other,
            // not only those using the same reference. The lock is held until the transaction
            // ends.
            await conn.ExecuteAsync(new CommandDefinition(
                "SELECT pg_advisory_xact_lock(hashtext('cv.settings.dashboard-duplicate'))",
                transaction: tx, cancellationToken: ct));

            // When no row has sourceId, the result is null and the method returns null without
            // writing.
            var src = await conn.QueryFirstOrDefaultAsync<DashboardSource>(new CommandDefinition(
                """
                SELECT "type"::text AS "Type", description::text AS "Description", json::text AS "Json",
                       requestdata::text AS "RequestData", "role"::text AS "Role"
                FROM   brivelin_dashboard WHERE brivelin_dashboardid = @sourceId
                """,
                new { sourceId }, tx, cancellationToken: ct));

            if (src is null)
            {
                return null;
            }

            // The citext cast makes the check ignore case, so an existing Sales blocks SALES. This
            // check runs under the lock taken above.
            var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM brivelin_dashboard WHERE reference = @reference::citext)",
                new { reference }, tx, cancellationToken: ct));

            if (taken)
            {
                throw new ArgumentException($"A dashboard with the reference {reference} already exists.");
            }

            // A folder is checked only when one is requested; otherwise the copy gets no menu
            // entry.
            if (req.MenuParentId is { } parentId)
            {
                var parent = await conn.QueryFirstOrDefaultAsync<MenuParent>(new CommandDefinition(
                    "SELECT coalesce(url::text, '') AS \"Url\", coalesce(active, false) AS \"Active\" FROM a_menu WHERE menuid = @parentId",
                    new { parentId }, tx, cancellationToken: ct));

                // A missing row and an inactive folder give the same message; active is coalesced,
                // so a null counts as switched off.
                if (parent is null || !parent.Active)
                {
                    throw new ArgumentException("The chosen menu folder does not exist or is switched off.");
                }

                // The url is coalesced to empty, so only an entry with no url counts as a folder.
                if (parent.Url != "")
                {
                    throw new ArgumentException("The chosen menu entry is a page, not a folder.");
                }
            }

            // Type, description, request data and role are copied from the source with the new
            // title and reference. An empty or null source layout is replaced by an object with
            // empty Groups, Items and Widgets arrays.
            var newId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT jobsondashboardaddeditdo(0, @type, @des, @json, @title, @rdt, @reference, @role)",
                new
                {
                    type = src.Type,
                    des = src.Description,
                    json = string.IsNullOrEmpty(src.Json) ? "{\"Groups\":[],\"Items\":[],\"Widgets\":[]}" : src.Json,
                    title,
                    rdt = src.RequestData,
                    reference,
                    role = src.Role
                },
                tx, cancellationToken: ct));

            // Stays null in the result when no folder was requested.
            int? menuId = null;

            if (req.MenuParentId is { } folderId)
            {
                // The entry goes after its siblings, at the highest sibling order plus 10.
                // Siblings at 10, 20 and 40 give 50, and an empty folder gives 10. The url is
                // /dashboard/ followed by the new reference.
                menuId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    """
                    INSERT INTO a_menu (parentid, name, url, "order", active)
                    VALUES (@folderId, @title, '/dashboard/' || @reference,
                            coalesce((SELECT max("order") FROM a_menu WHERE parentid = @folderId), 0) + 10, true)
                    RETURNING menuid
                    """,
                    new { folderId, title, reference }, tx, cancellationToken: ct));
            }

            // The dashboard and its menu entry commit together and the advisory lock is released.
            await tx.CommitAsync(ct);
            return new DashboardDuplicateResultDto { Id = newId, Reference = reference, MenuId = menuId };
        }

        /// <summary>Sets a dashboard's title; the reference stays. Saved pins and the
        /// dashboard's own menu entry are retitled only while they still go by the
        /// old name, and never one of SA's own menu entries (menuid &lt;= 0).</summary>
        public async Task<DashboardRenameResultDto?> RenameDashboardAsync(int id, string title, CancellationToken ct = default)
        {
            // Null becomes empty and the title is trimmed before its length is checked.
            title = (title ?? "").Trim();

            if (title.Length is > DashboardTitleMax or 0)
            {
                throw new ArgumentException("Give the dashboard a name of up to 100 characters.");
            }

            // Checked before opening a connection, so ids of 0 and below never reach the database.
            if (id <= 0)
            {
                throw new ArgumentException("Only a dashboard made at this site can be renamed.");
            }

            await using var conn = _pg.Create();
            await conn.OpenAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            // The dashboard is read with the first project it backs, if any.
            var row = await conn.QueryFirstOrDefaultAsync<RenameRow>(new CommandDefinition(
                """
                SELECT coalesce(d.title::text, '')     AS "Title",
                       coalesce(d.reference::text, '') AS "Reference",
                       p.projectid                     AS "ProjectId",
                       coalesce(p.tag::text, '')       AS "ProjectTag"
                FROM   brivelin_dashboard d
                LEFT   JOIN LATERAL (SELECT projectid, tag FROM a_project WHERE dashboardid = d.brivelin_dashboardid
                                      ORDER BY projectid LIMIT 1) p ON true
                WHERE  d.brivelin_dashboardid = @id
                FOR UPDATE OF d
                """,
                new { id }, tx, cancellationToken: ct));

            // Null when no dashboard has this id. The FOR UPDATE read above holds the dashboard
            // row until the transaction ends, so two renames of one dashboard run one after the
            // other.
            if (row is null)
            {
                return null;
            }

            // The transaction is disposed without a commit, and the result carries the current
            // title, not the requested one. Only the lowest project id is read, through LIMIT 1.
            if (row.ProjectId.HasValue)
            {
                // A dashboard behind a project is not renamed here; the project
                // is returned instead.
                return new DashboardRenameResultDto { Id = id, Title = row.Title, ProjectId = row.ProjectId, ProjectTag = row.ProjectTag };
            }

            // The comparison is ordinal, so a change of case alone, such as sales to Sales, still
            // updates. An identical title skips every update but still commits and returns.
            if (!string.Equals(row.Title, title, StringComparison.Ordinal))
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE brivelin_dashboard SET title = @title WHERE brivelin_dashboardid = @id",
                    new { title, id }, tx, cancellationToken: ct));

                // Pins and menu entries are matched by the old name, so they are left alone when
                // the old title was empty.
                if (row.Title.Length > 0)
                {
                    // A saved pin points at its dashboard by its name and its
                    // reference or id url.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE a_menuuserpin SET name = @title
                        WHERE  lower(name) = lower(@old)
                          AND  lower(split_part(url, '?', 1)) IN (lower('/dashboard/' || nullif(@reference, '')), '/dashboard/' || @id::text)
                        """,
                        new { title, old = row.Title, reference = row.Reference, id }, tx, cancellationToken: ct));

                    // Only entries with a positive menuid and an exact /dashboard/reference url
                    // match, ignoring case. There is no query-string stripping, and an empty
                    // reference updates nothing.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE a_menu SET name = @title
                        WHERE  menuid > 0 AND lower(name::text) = lower(@old) AND nullif(@reference, '') IS NOT NULL
                          AND  lower(url::text) = lower('/dashboard/' || @reference)
                        """,
                        new { title, old = row.Title, reference = row.Reference }, tx, cancellationToken: ct));
                }
            }

            await tx.CommitAsync(ct);
            // Returns the trimmed title that was asked for, whether or not anything changed.
            return new DashboardRenameResultDto { Id = id, Title = title };
        }

        /// <summary>Adds a collection class of a type that a listed class already
        /// has; the type is stored as that class spells it.</summary>
        public async Task<ClassCreateResultDto> CreateClassAsync(ClassCreateRequest req, CancellationToken ct = default)
        {
            // Null name and type become empty and are trimmed; a description that is blank or
            // whitespace is stored as null.
            var name = (req.Name ?? "").Trim();
            var type = (req.Type ?? "").Trim();
            var description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim();

            // Refuses an empty name and any name of 101 or more characters.
            if (name.Length is > ClassNameMax or 0)
            {
                throw new ArgumentException("Give the class a name of up to 100 characters.");
            }

            if (name.StartsWith('_'))
            {
                throw new ArgumentException("A class name cannot start with an underscore: the class lists hide those.");
            }

            await using var conn = _pg.Create();
            await conn.OpenAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            // One fixed lock key serializes all class creation, so the name check below and the
            // insert cannot race.
            await conn.ExecuteAsync(new CommandDefinition(
                "SELECT pg_advisory_xact_lock(hashtext('cv.settings.class-create'))",
                transaction: tx, cancellationToken: ct));

            // A type that no listed class already has is refused, not added.
            var listedType = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT defaultcollectiontype::text FROM a_collectionclass WHERE defaultcollectiontype = @type::citext AND left(coalesce(name, ''), 1) <> '_' LIMIT 1",
                new { type }, tx, cancellationToken: ct));

            // The type is matched case-insensitively, ignoring classes whose names begin with an
            // underscore. The stored spelling is used for the insert, so a request for device
            // matching a listed Device inserts Device.
            if (listedType is null)
            {
                throw new ArgumentException($"\"{type}\" is not a collection type.");
            }

            // The citext cast makes the name check ignore case. Classes with an underscore name
            // are counted here too, unlike in the type lookup.
            var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM a_collectionclass WHERE name = @name::citext)",
                new { name }, tx, cancellationToken: ct));

            if (taken)
            {
                throw new ArgumentException($"A class called {name} already exists.");
            }

            // The insert returns the new id and its classref in the same round trip.
            var created = await conn.QuerySingleAsync<(int ClassId, string ClassRef)>(new CommandDefinition(
                """
                INSERT INTO a_collectionclass (name, defaultcollectiontype, description)
                VALUES (@name, @listedType, @description)
                RETURNING collectionclassid AS ClassId, classref::text AS ClassRef
                """,
                new { name, listedType, description }, tx, cancellationToken: ct));

            // Without cv-auto-refs-2026-11-30.sql a new class gets no reference;
            // the class is then rolled back rather than left without one.
            if (string.IsNullOrEmpty(created.ClassRef))
            {
                throw new InvalidOperationException("The class was not given a reference: cv-auto-refs-2026-11-30.sql is not applied to this database.");
            }

            // The class and its reference commit together and the advisory lock is released.
            await tx.CommitAsync(ct);
            return new ClassCreateResultDto { ClassId = created.ClassId, ClassRef = created.ClassRef };
        }

        // brivelin_dashboard.reference: letter first, 2 to 60 characters.
        private static readonly Regex RefPattern = new(@"^[A-Za-z][A-Za-z0-9_]{1,59}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Holds the dashboard's current values, read under the row lock. ProjectId is null when
        /// the lateral join finds no project.
        /// </summary>
        private sealed class RenameRow
        {
            public int? ProjectId { get; set; }
            public string Title { get; set; } = "";
            public string Reference { get; set; } = "";
            public string ProjectTag { get; set; } = "";
        }

        /// <summary>
        /// Holds the fields copied into the duplicate. Any of them can come back null from the
        /// database; only Json is given a replacement when empty.
        /// </summary>
        private sealed class DashboardSource
        {
            public string Type { get; set; }
            public string Description { get; set; }
            public string Json { get; set; }
            public string RequestData { get; set; }
            public string Role { get; set; }
        }

        /// <summary>
        /// Url is empty for a folder through coalesce, and Active is false when the column is null.
        /// </summary>
        private sealed class MenuParent
        {
            public bool Active { get; set; }
            public string Url { get; set; } = "";
        }
    }
}
