/*
 * Reads and changes an application's inventory records in PostgreSQL through Npgsql, with one
 * method per view: flag attributes with group colours and data properties, per-site counters with
 * the parent group, upstream and downstream dependency links plus the apps that can be linked, and
 * the package-catalogue match with version freshness. Each method gets its own connection from the
 * shared factory, runs its commands one after another and disposes the connection on return, so
 * calls share no state. The read methods send a null id as an empty string, while the two writes
 * skip the database when either id is blank. Database nulls become empty strings, zero, false or
 * null in the DTOs.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Npgsql;
using NpgsqlTypes;

namespace Persistence.Repository;

/// <summary>
/// Holds no mutable state beyond the factory; every method builds its own connection and commands.
/// </summary>
public sealed class ApplicationRepository : IApplicationRepository
{
    /// <summary>
    /// Each method calls OpenAsync on the connection this returns and disposes it when the method
    /// ends.
    /// </summary>
    private readonly PgConnectionFactory _pg;

    public ApplicationRepository(PgConnectionFactory pg)
    {
        _pg = pg;
    }

    /// <summary>
    /// Reads the RGB palette (x_applicationbits_1), the bit attributes, one row per bit
    /// (x_applicationbits_2), and the application's 'Data' property rows.
    /// </summary>
    public async Task<ApplicationAttributesDto> GetAttributesAsync(string applicationId, CancellationToken ct = default)
    {
        var dto = new ApplicationAttributesDto();

        // The three queries share this one connection; each reader sits in its own using block so
        // it is closed before the next command starts, as Npgsql allows only one open reader per
        // connection.
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Palette colours in the order the function returns them; a null cell becomes an empty
        // string.
        var rgb = new List<string>();
        await using (var cmd = new NpgsqlCommand("SELECT c AS \"RGB\" FROM x_applicationbits_1() AS t(c)", conn))
        await using (var rdr = await cmd.ExecuteReaderAsync(ct))
        {
            while (await rdr.ReadAsync(ct))
                rgb.Add(rdr["RGB"]?.ToString() ?? "");
        }

        // Bit attributes; each distinct GroupName, in order of first appearance, takes the next palette colour (1-based).
        await using (var cmd = new NpgsqlCommand("SELECT * FROM x_applicationbits_2(@ApplicationID)", conn))
        {
            cmd.Parameters.Add(new NpgsqlParameter("@ApplicationID", NpgsqlDbType.Varchar) { Value = applicationId ?? "" });
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            // Case-insensitive, so 'Network' and 'NETWORK' share one palette slot, while each row
            // keeps its own spelling in Group.
            var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int next = 0;
            while (await rdr.ReadAsync(ct))
            {
                var group = rdr["GroupName"]?.ToString() ?? "";
                // Example: groups A, B, A give indexes 1, 2, 1 and colours rgb[0], rgb[1], rgb[0];
                // with only two colours loaded, a third group C gets index 3 and the bounds check
                // on the next line leaves its Rgb empty.
                int idx = order.ContainsKey(group) ? order[group] : order[group] = ++next;
                var rgbValue = (idx > 0 && idx <= rgb.Count) ? rgb[idx - 1] : "";
                // A null or false BitSet maps to "0" and true to "1"; Convert.ToBoolean also
                // accepts numeric cells, where any nonzero value counts as set.
                dto.Bits.Add(new ApplicationBitDto
                {
                    Group = group,
                    Attribute = rdr["Attribute"]?.ToString() ?? "",
                    Value = rdr["BitSet"] != DBNull.Value && Convert.ToBoolean(rdr["BitSet"]) ? "1" : "0",
                    Rgb = rgbValue,
                });
            }
        }

        // Raw property rows of type 'Data'.
        await using (var cmd = new NpgsqlCommand(
                   "SELECT propertyname, propertyvalue, \"source\" FROM property WHERE itemtype = 'Application' AND itemid = @ApplicationID AND \"type\" = 'Data' ORDER BY propertyname, propertyvalue", conn))
        {
            cmd.Parameters.Add(new NpgsqlParameter("@ApplicationID", NpgsqlDbType.Varchar) { Value = applicationId ?? "" });
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                // The query already sorts rows by name and then by value, and keeps only the
                // 'Data' type.
                dto.Properties.Add(new ApplicationPropertyDto
                {
                    PropertyName = rdr["PropertyName"]?.ToString() ?? "",
                    PropertyValue = rdr["PropertyValue"]?.ToString() ?? "",
                    Source = rdr["Source"]?.ToString() ?? "",
                });
            }
        }

        return dto;
    }

    public async Task<ApplicationDistributionDto> GetDistributionAsync(string applicationId, string scope, CancellationToken ct = default)
    {
        // Only 'AsIs' in any casing is kept; null, empty or any other text falls back to 'ToBe',
        // and this resolved value is both reported and sent to the counter function.
        var resolvedScope = string.Equals(scope, "AsIs", StringComparison.OrdinalIgnoreCase) ? "AsIs" : "ToBe";
        var dto = new ApplicationDistributionDto { Scope = resolvedScope };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Parent application group.
        await using (var cmd = new NpgsqlCommand("SELECT * FROM x_appssummarybyslice_1(@AppKey)", conn))
        {
            cmd.Parameters.Add(new NpgsqlParameter("@AppKey", NpgsqlDbType.Varchar) { Value = applicationId ?? "" });
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            // Only the first row is read; if there is no row, AppGroupId and AppGroupName keep the
            // DTO defaults.
            if (await rdr.ReadAsync(ct))
            {
                // A null or non-numeric group id leaves AppGroupId unset instead of failing.
                if (rdr["AppGroupID"] != DBNull.Value && int.TryParse(rdr["AppGroupID"].ToString(), out int g))
                    dto.AppGroupId = g;
                dto.AppGroupName = rdr["AppGroupName"]?.ToString() ?? "";
            }
        }

        // Per site/area/group counters.
        const string sql = "SELECT * FROM \"apps-sitecounters\"(@AppKey, @Scope)";
        await using (var cmd = new NpgsqlCommand(sql, conn))
        {
            cmd.Parameters.Add(new NpgsqlParameter("@AppKey", NpgsqlDbType.Varchar) { Value = applicationId ?? "" });
            cmd.Parameters.Add(new NpgsqlParameter("@Scope", NpgsqlDbType.Varchar) { Value = resolvedScope });
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                var name = rdr["Name"]?.ToString() ?? "";
                // Rows with a null or empty name are listed under the label NOT SET, so several
                // rows can share that label.
                if (string.IsNullOrEmpty(name)) name = "NOT SET";
                // A null or non-integer counter counts as 0 but the row is still listed; for
                // example, counters 3, null and 5 give rows of 3, 0 and 5 and a Total of 8.
                int count = rdr["Counter"] != DBNull.Value && int.TryParse(rdr["Counter"].ToString(), out var c) ? c : 0;
                dto.Rows.Add(new ApplicationDistributionRowDto
                {
                    Name = name,
                    Count = count,
                    CollectionId = rdr["collectionID"]?.ToString() ?? "",
                    CollectionClassId = rdr["classID"]?.ToString() ?? "",
                });
                dto.Total += count;
            }
        }

        return dto;
    }

    public async Task<ApplicationDependenciesDto> GetDependenciesAsync(string applicationId, CancellationToken ct = default)
    {
        var dto = new ApplicationDependenciesDto();

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Dependent on (downstream) / Is dependency for (upstream).
        await ReadRowsAsync("SELECT * FROM x_appdependencies_1(@AppKey)", dto.DependsOn);
        await ReadRowsAsync("SELECT * FROM x_appdependencies_2(@AppKey)", dto.IsDependencyFor);

        // Local function that captures conn, ct and applicationId; C# allows it to be declared
        // after its calls, but it must only run once conn is open.
        async Task ReadRowsAsync(string sql, List<ApplicationDependencyRowDto> sink)
        {
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("@AppKey", NpgsqlDbType.Varchar) { Value = applicationId ?? "" });
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                sink.Add(new ApplicationDependencyRowDto
                {
                    AppId = rdr["AppID"]?.ToString() ?? "",
                    LocalId = rdr["LocalID"]?.ToString() ?? "",
                    DeployType = rdr["DeployType"]?.ToString() ?? "",
                });
            }
        }

        // Applications others can be linked to.
        await using (var cmd = new NpgsqlCommand(
                   "SELECT c AS \"ApplicationID\" FROM x_applicationgrpdependency_2() AS t(c)", conn))
        await using (var rdr = await cmd.ExecuteReaderAsync(ct))
        {
            // The list of linkable apps takes no parameter, so it is the same whatever
            // applicationId is.
            while (await rdr.ReadAsync(ct))
            {
                dto.AvailableApps.Add(new ApplicationDependencyOptionDto
                {
                    ApplicationId = rdr["ApplicationID"]?.ToString() ?? "",
                });
            }
        }

        return dto;
    }

    public async Task AddDependencyAsync(string applicationId, string otherApplicationId, string relationship, string authUser, CancellationToken ct = default)
    {
        // A blank id on either side returns silently with no database call; a null relationship or
        // authUser is sent as an empty string.
        if (string.IsNullOrWhiteSpace(applicationId) || string.IsNullOrWhiteSpace(otherApplicationId)) return;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        await using var cmd = new NpgsqlCommand(
            "SELECT \"apps-addappdependency\"(@AppKey, @AppKey2, @Relationship, @AuthUser)", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@AppKey", NpgsqlDbType.Varchar) { Value = applicationId });
        cmd.Parameters.Add(new NpgsqlParameter("@AppKey2", NpgsqlDbType.Varchar) { Value = otherApplicationId });
        cmd.Parameters.Add(new NpgsqlParameter("@Relationship", NpgsqlDbType.Varchar) { Value = relationship ?? "" });
        cmd.Parameters.Add(new NpgsqlParameter("@AuthUser", NpgsqlDbType.Varchar) { Value = authUser ?? "" });
        // The function's returned value is discarded; only its effect in the database matters.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task RemoveDependencyAsync(string parentApplicationId, string childApplicationId, CancellationToken ct = default)
    {
        // Same blank-id guard as AddDependencyAsync, so nothing is deleted when either id is
        // missing.
        if (string.IsNullOrWhiteSpace(parentApplicationId) || string.IsNullOrWhiteSpace(childApplicationId)) return;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Remove one relationship row, touching nothing else.
        await using var cmd = new NpgsqlCommand(
            "DELETE FROM appdependency WHERE parentappid = @Parent AND childappid = @Child", conn);
        // Order matters: the row is matched by parent and child as given, so swapping the ids
        // targets the reverse link; when nothing matches, nothing is deleted and no error is
        // raised.
        cmd.Parameters.Add(new NpgsqlParameter("@Parent", NpgsqlDbType.Varchar) { Value = parentApplicationId });
        cmd.Parameters.Add(new NpgsqlParameter("@Child", NpgsqlDbType.Varchar) { Value = childApplicationId });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Every join is a LEFT join, so a known application always yields one row even without a
    /// catalogue match, and a null w.packageid then marks it unmatched; above_latest is true only
    /// when versionsbehind is null, versionfound is false and the normalised installed version
    /// exceeds the latest, and coalesce turns any null result into false.
    /// </summary>
    public async Task<ApplicationProductInfoDto> GetProductInfoAsync(string applicationId, CancellationToken ct = default)
    {
        // Installed-app metadata joined to the WinGet catalogue.
        const string sql = """
            SELECT a.applicationid, coalesce(a.name,'')::text AS appname, coalesce(a.version,'')::text AS appversion,
                   EXISTS (SELECT 1 FROM ref_winget_package) AS catalogue_loaded,
                   w.matchedby, w.packageid, w.versionfound, w.versiondate, w.dateexact,
                   w.latestversion, w.latestdate, w.lastnewversion, w.versionsbehind, w.linesbehind,
                   w.installertypes, w.architectures, w.scopes, w.inrepo, w.selfupdating, w.nativedeploy,
                   coalesce(w.versionsbehind IS NULL AND NOT w.versionfound
                            AND fnnormalizeversion(a.version::text) > fnnormalizeversion(w.latestversion::text), false) AS above_latest,
                   p.packagename, p.publisher, p.license, p.licenseurl, p.publisherurl, p.packageurl,
                   p.shortdescription, p.firstseen,
                   (SELECT count(*) FROM ref_winget_version v WHERE v.packageid = w.packageid) AS versioncount,
                   i.silentswitches, i.minimumos, i.elevation, i.dependencies
            FROM application a
            LEFT JOIN application_winget w ON w.applicationid = a.applicationid
            LEFT JOIN ref_winget_package p ON p.packageid = w.packageid
            LEFT JOIN LATERAL (
                SELECT x.version FROM ref_winget_installer x
                WHERE x.packageid = w.packageid AND x.version IN (w.latestversion, p.latestversion)
                ORDER BY (x.version = w.latestversion) DESC LIMIT 1) iv ON true
            LEFT JOIN LATERAL (
                SELECT string_agg(DISTINCT nullif(x.silentswitch::text, ''), ' | ')        AS silentswitches,
                       string_agg(DISTINCT nullif(x.minimumosversion::text, ''), ', ')     AS minimumos,
                       string_agg(DISTINCT nullif(x.elevationrequirement::text, ''), ', ') AS elevation,
                       string_agg(DISTINCT nullif(x.packagedependencies::text, ''), ', ')  AS dependencies
                FROM ref_winget_installer x
                WHERE x.packageid = w.packageid AND x.version = iv.version) i ON true
            WHERE a.applicationid = @ApplicationID
            LIMIT 1
            """;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The first lateral join picks one installer version and prefers the mapping's
        // latestversion over the package's, because true sorts first in DESC order; the second
        // joins that version's distinct non-empty installer values with ' | ' or ', ', and yields
        // null when there are none.
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.Add(new NpgsqlParameter("@ApplicationID", NpgsqlDbType.Varchar) { Value = applicationId ?? "" });
        await using var r = await cmd.ExecuteReaderAsync(ct);

        // No row means the id is not in the application table; the result then carries only the
        // requested id and no catalogue fields.
        if (!await r.ReadAsync(ct))
            return new ApplicationProductInfoDto { ApplicationId = applicationId ?? "" };

        var dto = new ApplicationProductInfoDto
        {
            ApplicationId = S(r["applicationid"]),
            AppName = S(r["appname"]),
            AppVersion = S(r["appversion"]),
            CatalogueLoaded = B(r["catalogue_loaded"]),
            Matched = r["packageid"] != DBNull.Value,
        };
        // An unmatched app returns with only its name, version and catalogue flag set; the package
        // fields keep their defaults.
        if (!dto.Matched) return dto;

        dto.MatchedBy = S(r["matchedby"]);
        dto.PackageId = S(r["packageid"]);
        dto.PackageName = S(r["packagename"]);
        dto.Publisher = S(r["publisher"]);
        dto.ShortDescription = S(r["shortdescription"]);
        dto.License = S(r["license"]);
        dto.LicenseUrl = S(r["licenseurl"]);
        dto.PublisherUrl = S(r["publisherurl"]);
        dto.PackageUrl = S(r["packageurl"]);
        // count(*) arrives as a bigint, and Num narrows it to int.
        dto.VersionCount = Num(r["versioncount"]);
        dto.FirstSeen = D(r["firstseen"]);
        dto.InRepo = B(r["inrepo"]);
        dto.VersionFound = B(r["versionfound"]);
        dto.VersionDate = D(r["versiondate"]);
        dto.DateExact = B(r["dateexact"]);
        dto.AboveLatest = B(r["above_latest"]);
        dto.LatestVersion = S(r["latestversion"]);
        dto.LatestDate = D(r["latestdate"]);
        dto.LastNewVersion = D(r["lastnewversion"]);
        // Num keeps null apart from zero, so an unknown gap stays null instead of reading as 0
        // versions behind.
        dto.VersionsBehind = Num(r["versionsbehind"]);
        dto.LinesBehind = Num(r["linesbehind"]);
        dto.SelfUpdating = B(r["selfupdating"]);
        dto.NativeDeploy = B(r["nativedeploy"]);
        dto.InstallerTypes = S(r["installertypes"]);
        dto.Architectures = S(r["architectures"]);
        dto.Scopes = S(r["scopes"]);
        dto.SilentSwitches = S(r["silentswitches"]);
        dto.MinimumOs = S(r["minimumos"]);
        dto.Elevation = S(r["elevation"]);
        dto.Dependencies = S(r["dependencies"]);
        return dto;
    }

    // Tolerant conversions: a cell of an unexpected type yields the empty value.
    internal static string S(object v) => v == DBNull.Value ? "" : v.ToString() ?? "";
    /// <summary>
    /// Only DateTime cells are formatted, as year-month-day with no time part; null or any other
    /// type gives an empty string.
    /// </summary>
    internal static string D(object v) => v is DateTime d ? d.ToString("yyyy-MM-dd") : "";
    /// <summary>
    /// True only for a boolean true; DBNull and non-boolean cells give false.
    /// </summary>
    internal static bool B(object v) => v is bool b && b;
    /// <summary>
    /// DBNull gives null; any other value goes through Convert.ToInt32, so a long of 12 becomes 12.
    /// </summary>
    internal static int? Num(object v) => v == DBNull.Value ? null : Convert.ToInt32(v);
}
