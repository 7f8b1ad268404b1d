/*
 * Setup wizards, whose steps and current step live in wizardstep and wizardstate; the global
 * properties in systemglobalproperties, grouped by collective; and test script templates with
 * their published copies and attachments. Each runs straight over PostgreSQL.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;
using Persistence.Configuration;
using Persistence.Repository;

namespace Service.Services;

/// <summary>
/// A wizard's position is one wizardstate row per wizardname, as the ON CONFLICT (wizardname)
/// clauses need. The steps themselves are read from wizardstep.
/// </summary>
public sealed class WizardService : IWizardService
{
    /// <summary>
    /// This is the shared select list over the alias w, and callers append their own JOIN and
    /// WHERE. The quoted aliases keep the DTO property casing.
    /// </summary>
    private const string StepColumns =
        "SELECT w.wizardname AS \"WizardName\", w.step AS \"Step\", w.title AS \"Title\", w.body AS \"Body\" FROM wizardstep w";

    private readonly PgConnectionFactory _pg;

    public WizardService(PgConnectionFactory pg) => _pg = pg;

    /// <summary>The step the wizard is on; a first start or a reset puts it on its first step.</summary>
    public async Task<WizardStepDto?> GetStartAsync(string wizard, bool reset, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Without GROUP BY the aggregate always yields one row, so HAVING count(*) > 0 stops a
        // wizard with no steps from storing a null step; that wizard returns null and gets no
        // state row. On conflict, reset stores the first step and otherwise keeps the stored one.
        // RETURNING gives the resulting step either way. Example: steps 10, 20, 30 with state at
        // 20 give step 20, or step 10 with reset. A stored step that no longer exists returns
        // null.
        return await conn.QueryFirstOrDefaultAsync<WizardStepDto>(new CommandDefinition($"""
WITH s AS (
    INSERT INTO wizardstate (wizardname, currentstep)
    SELECT @wizard, min(step) FROM wizardstep WHERE wizardname = @wizard HAVING count(*) > 0
    ON CONFLICT (wizardname) DO UPDATE
        SET currentstep = CASE WHEN @reset THEN EXCLUDED.currentstep ELSE wizardstate.currentstep END
    RETURNING currentstep)
{StepColumns} JOIN s ON s.currentstep = w.step WHERE w.wizardname = @wizard
""", new { wizard, reset }, cancellationToken: ct));
    }

    public async Task<WizardStepDto?> GetStepAsync(string wizard, int step, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // This reads one step without touching wizardstate.
        return await conn.QueryFirstOrDefaultAsync<WizardStepDto>(new CommandDefinition(
            StepColumns + " WHERE w.wizardname = @wizard AND w.step = @step", new { wizard, step }, cancellationToken: ct));
    }

    /// <summary>Moves the wizard past the given step and returns the next one; null after the last.</summary>
    public async Task<WizardStepDto?> AdvanceAsync(WizardAdvanceRequest request, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The n CTE picks the smallest step above the step the caller passes, not the stored one.
        // PostgreSQL runs the data-modifying CTE u even though the final select never reads it.
        // Example: steps 10, 20, 30 with Step 20 store and return 30. With Step 30, n is empty:
        // nothing is written, the state stays put and the result is null.
        return await conn.QueryFirstOrDefaultAsync<WizardStepDto>(new CommandDefinition($"""
WITH n AS (SELECT step FROM wizardstep WHERE wizardname = @WizardName AND step > @Step ORDER BY step LIMIT 1),
     u AS (INSERT INTO wizardstate (wizardname, currentstep) SELECT @WizardName, step FROM n
           ON CONFLICT (wizardname) DO UPDATE SET currentstep = EXCLUDED.currentstep)
{StepColumns} JOIN n ON n.step = w.step WHERE w.wizardname = @WizardName
""", request, cancellationToken: ct));
    }

    public async Task<GlobalPropertiesResponse> GetGlobalPropertiesAsync(string collective, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Values pass through ToResponse, so protected values come back unprotected.
        return ToResponse(await conn.QueryAsync<(string, string?)>(new CommandDefinition(
            "SELECT propertyname, propertyvalue FROM systemglobalproperties WHERE collective = @collective",
            new { collective }, cancellationToken: ct)));
    }

    public async Task<IReadOnlyList<string>> GetGlobalPropertyCollectivesAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Properties with an empty collective are left out of the list of collectives.
        return (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT DISTINCT collective FROM systemglobalproperties WHERE collective <> '' ORDER BY 1",
            cancellationToken: ct))).AsList();
    }

    /// <summary>Stores each property under the request's collective, moving it there if it was elsewhere.</summary>
    public async Task SaveGlobalPropertiesAsync(GlobalPropertiesSaveRequest request, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The connection must be open before BeginTransactionAsync. Dapper runs the statement once
        // per element of the sequence, and the transaction makes the whole batch all-or-nothing. A
        // conflict on propertyname overwrites the value and moves the property into the request's
        // collective. An empty Properties runs nothing and commits.
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO systemglobalproperties (propertyname, propertyvalue, collective) VALUES (@name, @value, @collective)
ON CONFLICT (propertyname) DO UPDATE SET propertyvalue = EXCLUDED.propertyvalue, collective = EXCLUDED.collective
""", request.Properties.Select(p => new { name = p.Key, value = GlobalSecretProtector.Protect(p.Key, p.Value), collective = request.Collective }),
            tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    public async Task<GlobalPropertiesResponse> GetGlobalPropertiesByNamesAsync(IReadOnlyList<string> names, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Names with no row are simply absent from the returned dictionary.
        return ToResponse(await conn.QueryAsync<(string, string?)>(new CommandDefinition(
            "SELECT propertyname, propertyvalue FROM systemglobalproperties WHERE propertyname = ANY(@names)",
            new { names = names.ToArray() }, cancellationToken: ct)));
    }

    public async Task SaveGlobalPropertiesByNameAsync(GlobalPropertiesByNameSaveRequest request, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Each property is protected and then passed to setglobalproperty one call at a time,
        // inside a single transaction, and no collective is supplied.
        await conn.ExecuteAsync(new CommandDefinition("SELECT setglobalproperty(@name, @value)",
            request.Properties.Select(p => new { name = p.Key, value = GlobalSecretProtector.Protect(p.Key, p.Value) }), tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>Secret values are stored protected, as M365StagingRepository stores them, and read back as saved.</summary>
    private static GlobalPropertiesResponse ToResponse(IEnumerable<(string Name, string? Value)> rows) =>
        new() { Properties = rows.ToDictionary(r => r.Name, r => r.Value is null ? null : GlobalSecretProtector.Unprotect(r.Name, r.Value)) };
}

/// <summary>
/// Each template operation runs on its own connection. NewId and Run cover the statements that
/// either return one new id or return nothing.
/// </summary>
public sealed class TestScriptTemplateService : ITestScriptTemplateService
{
    private readonly PgConnectionFactory _pg;

    public TestScriptTemplateService(PgConnectionFactory pg) => _pg = pg;

    public async Task<TestScriptTemplateDto?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Returns null when no template has this id.
        return await conn.QueryFirstOrDefaultAsync<TestScriptTemplateDto>(new CommandDefinition("""
SELECT templateid AS "Id", name AS "Name", description AS "Description", content AS "Content"
FROM testscripttemplate WHERE templateid = @id
""", new { id }, cancellationToken: ct));
    }

    /// <summary>Adds a template when Id is 0, otherwise updates it; 0 when there was none to update.</summary>
    public async Task<int> SaveAsync(TestScriptTemplateSaveRequest req, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Id 0 takes the INSERT branch. For any other Id, an UPDATE that matches no row returns no
        // scalar, and the null becomes 0. For example, saving Id 7 when no template 7 exists
        // returns 0.
        return await conn.ExecuteScalarAsync<int?>(new CommandDefinition(req.Id == 0
            ? "INSERT INTO testscripttemplate (name, description, content) VALUES (@Name, @Description, @Content) RETURNING templateid"
            : "UPDATE testscripttemplate SET name = @Name, description = @Description, content = @Content WHERE templateid = @Id RETURNING templateid",
            req, cancellationToken: ct)) ?? 0;
    }

    /// <summary>
    /// Deleting an id that does not exist is not an error.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken ct = default) =>
        Run("DELETE FROM testscripttemplate WHERE templateid = @id", new { id }, ct);

    /// <summary>
    /// The copy takes the source's name with " (copy)" appended. If the source id does not exist,
    /// nothing is inserted and the result is 0.
    /// </summary>
    public Task<int> DuplicateAsync(int id, CancellationToken ct = default) => NewId("""
INSERT INTO testscripttemplate (name, description, content)
SELECT name || ' (copy)', description, content FROM testscripttemplate WHERE templateid = @id RETURNING templateid
""", new { id }, ct);

    /// <summary>Keeps a published copy of the template as it is now and returns the copy's id.</summary>
    public Task<int> PublishAsync(int id, CancellationToken ct = default) => NewId("""
INSERT INTO testscripttemplatepublished (templateid, name, description, content)
SELECT templateid, name, description, content FROM testscripttemplate WHERE templateid = @id RETURNING publishedid
""", new { id }, ct);

    /// <summary>Makes a new draft template from a published copy and returns the draft's id.</summary>
    public Task<int> RevertAsync(int publishedId, CancellationToken ct = default) => NewId("""
INSERT INTO testscripttemplate (name, description, content)
SELECT name, description, content FROM testscripttemplatepublished WHERE publishedid = @publishedId RETURNING templateid
""", new { publishedId }, ct);

    /// <summary>Deletes the published copy, and unless scriptOnly also the template it was published from.</summary>
    public Task DeletePublishedAsync(int publishedId, bool scriptOnly, CancellationToken ct = default) => Run("""
WITH d AS (DELETE FROM testscripttemplatepublished WHERE publishedid = @publishedId RETURNING templateid)
DELETE FROM testscripttemplate WHERE NOT @scriptOnly AND templateid IN (SELECT templateid FROM d)
""", new { publishedId, scriptOnly }, ct);

    /// <summary>
    /// The calling user is recorded as uploadedby, and the new fileid is returned.
    /// </summary>
    public Task<int> UploadAttachmentAsync(TestScriptAttachmentUploadRequest req, string authUser, CancellationToken ct = default) => NewId("""
INSERT INTO testscriptattachment (tablename, itemid, filename, contenttype, data, uploadedby)
VALUES (@Table, @ItemId, @FileName, @ContentType, @Data, @authUser) RETURNING fileid
""", new { req.Table, req.ItemId, req.FileName, req.ContentType, req.Data, authUser }, ct);

    public Task DeleteAttachmentAsync(int fileId, CancellationToken ct = default) =>
        Run("DELETE FROM testscriptattachment WHERE fileid = @fileId", new { fileId }, ct);

    /// <summary>
    /// The statement must return a single id column. When its SELECT finds no source row, nothing
    /// is inserted, the scalar is null and the result is 0, so 0 always means nothing was created.
    /// </summary>
    private async Task<int> NewId(string sql, object args, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        return await conn.ExecuteScalarAsync<int?>(new CommandDefinition(sql, args, cancellationToken: ct)) ?? 0;
    }

    /// <summary>
    /// No row count is returned, so callers cannot tell whether any row was affected.
    /// </summary>
    private async Task Run(string sql, object args, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.ExecuteAsync(new CommandDefinition(sql, args, cancellationToken: ct));
    }
}
