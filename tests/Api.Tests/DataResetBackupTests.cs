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
    private async Task<string[]> Groups()
        => (await api.Db().QueryAsync<string>("SELECT name FROM appgroup ORDER BY name")).ToArray();

    [Fact]
    public async Task Backup_clear_restore_and_restore_of_what_stood_before()
    {
        await using (var db = api.Db())
            await db.ExecuteAsync("TRUNCATE appgroup, users RESTART IDENTITY CASCADE; INSERT INTO appgroup (name) VALUES ('Finance'), ('HR'); INSERT INTO users VALUES ('u1', 'Ann', '')");
        var admin = api.As(Roles.Admin);

        var impact = await admin.GetFromJsonAsync<JsonElement>("/settings/clear-data");
        Assert.Contains(impact.GetProperty("tables").EnumerateArray(), t => t.GetProperty("table").GetString() == "appgroup" && t.GetProperty("rows").GetInt64() == 2);

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/settings/backup", null)).StatusCode);
        Assert.Equal("ann", (await admin.GetFromJsonAsync<JsonElement>("/settings/backup")).GetProperty("lastBackupBy").GetString());

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/settings/clear-data", new { confirm = "DELETE" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/settings/clear-data", new { confirm = "CLEAR" })).StatusCode);
        Assert.Empty(await Groups());
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/settings/clear-data", new { confirm = "CLEAR" })).StatusCode);

        await api.Db().ExecuteAsync("INSERT INTO appgroup (name) VALUES ('Later')");
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/settings/backup/restore", new { confirm = "yes" })).StatusCode);
        var restored = await admin.PostAsJsonAsync("/settings/backup/restore", new { confirm = "RESTORE" });
        Assert.True(restored.IsSuccessStatusCode, await restored.Content.ReadAsStringAsync());
        Assert.Equal(["Finance", "HR"], await Groups());

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/settings/backup/restore", new { confirm = "RESTORE", source = "beforeRestore" })).StatusCode);
        Assert.Equal(["Later"], await Groups());
    }
}
