/*
 * Exercises the settings endpoints for clearing data, backing up and restoring, against the shared
 * PostgreSQL database of the api collection. The first test seeds two groups and a user. It then
 * walks through the impact report, backup, clear and two restores in a fixed order, and each step
 * relies on the state the previous one left. The second test holds an advisory transaction lock
 * from a second connection to show that a backup answers Conflict while that lock is taken. It
 * also checks that repeated backups leave no advisory lock in the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Authorization;
using Dapper;
using Xunit;

namespace Api.Tests;

[Collection("api")]
public sealed class DataResetBackupTests(ApiFactory api)
{
    /// <summary>
    /// Returns every appgroup name sorted alphabetically, so assertions can compare exact arrays
    /// such as Finance, HR.
    /// </summary>
    private async Task<string[]> Groups()
        => (await api.Db().QueryAsync<string>("SELECT name FROM appgroup ORDER BY name")).ToArray();

    [Fact]
    public async Task Backup_clear_restore_and_restore_of_what_stood_before()
    {
        // RESTART IDENTITY CASCADE also empties dependent tables, so the impact report that
        // follows sees exactly the two appgroup rows inserted here.
        await using (var db = api.Db())
            await db.ExecuteAsync("TRUNCATE appgroup, users RESTART IDENTITY CASCADE; INSERT INTO appgroup (name) VALUES ('Finance'), ('HR'); INSERT INTO users VALUES ('u1', 'Ann', '')");
        var admin = api.As(Roles.Admin);

        // The impact report lists a row count per table before anything is cleared; appgroup must
        // show the 2 seeded rows.
        var impact = await admin.GetFromJsonAsync<JsonElement>("/settings/clear-data");
        Assert.Contains(impact.GetProperty("tables").EnumerateArray(), t => t.GetProperty("table").GetString() == "appgroup" && t.GetProperty("rows").GetInt64() == 2);

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/settings/backup", null)).StatusCode);
        // The backup records who made it, and the admin client is expected to be reported as ann.
        Assert.Equal("ann", (await admin.GetFromJsonAsync<JsonElement>("/settings/backup")).GetProperty("lastBackupBy").GetString());

        // Only the exact word CLEAR is accepted; DELETE answers BadRequest and leaves the data in
        // place for the next step.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/settings/clear-data", new { confirm = "DELETE" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/settings/clear-data", new { confirm = "CLEAR" })).StatusCode);
        Assert.Empty(await Groups());
        // Clearing a second time straight after a clear answers Conflict rather than OK.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/settings/clear-data", new { confirm = "CLEAR" })).StatusCode);

        // Later is inserted after the clear so the state just before the restore differs from the
        // backup; the beforeRestore source brings that state back below.
        await api.Db().ExecuteAsync("INSERT INTO appgroup (name) VALUES ('Later')");
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/settings/backup/restore", new { confirm = "yes" })).StatusCode);
        var restored = await admin.PostAsJsonAsync("/settings/backup/restore", new { confirm = "RESTORE" });
        // The response body is used as the failure message so a failed restore shows its reason.
        Assert.True(restored.IsSuccessStatusCode, await restored.Content.ReadAsStringAsync());
        Assert.Equal(["Finance", "HR"], await Groups());

        // With source beforeRestore the state captured just before the previous restore comes
        // back, which holds only Later.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/settings/backup/restore", new { confirm = "RESTORE", source = "beforeRestore" })).StatusCode);
        Assert.Equal(["Later"], await Groups());
    }

    [Fact]
    public async Task A_backup_is_refused_only_while_another_holds_the_lock_and_leaves_no_lock_behind()
    {
        var admin = api.As(Roles.Admin);
        await using var other = api.Db();
        await other.OpenAsync();
        await using (var tx = await other.BeginTransactionAsync())
        {
            // pg_advisory_xact_lock holds key 9009 until the transaction ends, which happens when
            // tx is disposed at the closing brace.
            await other.ExecuteAsync("SELECT pg_advisory_xact_lock(9009)", transaction: tx);
            Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync("/settings/backup", null)).StatusCode);
        }
        // Four impact reads run at once before the backups, so any lock they took would show up in
        // the final count.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => admin.GetAsync("/settings/clear-data")));
        // Four backups in a row each answer OK, so none of them leaves the lock held for the next.
        for (var i = 0; i < 4; i++)
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/settings/backup", null)).StatusCode);
        // Counts advisory locks in the current database from the other connection; zero means the
        // ended transaction and every backup released theirs.
        Assert.Equal(0, await other.ExecuteScalarAsync<long>("SELECT count(*) FROM pg_locks WHERE locktype = 'advisory' AND database = (SELECT oid FROM pg_database WHERE datname = current_database())"));
    }
}
