// The wizard and global property endpoints and the test script template endpoints, over HTTP.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Authorization;
using Application.RepositoryInterfaces;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Api.Tests;

[Collection("api")]
public sealed class WizardTemplateTests(ApiFactory api)
{
    [Fact]
    public async Task A_wizard_is_started_a_step_read_and_advanced()
    {
        // Three steps of the setup wizard are seeded and wizardstate is emptied, so starting
        // begins at step 1.
        await using (var db = api.Db())
            await db.ExecuteAsync("""
TRUNCATE wizardstep, wizardstate;
INSERT INTO wizardstep VALUES ('setup', 1, 'Welcome', null), ('setup', 2, 'Tenant', 'Enter it'), ('setup', 3, 'Done', null);
""");
        var client = api.As(Roles.Admin);
        // The wizard name is sent with surrounding spaces and still resolves to setup, so the name
        // is trimmed.
        var start = await client.GetFromJsonAsync<JsonElement>("/wizard/start?wizard=%20setup%20");
        Assert.Equal(("Welcome", 1), (start.GetProperty("title").GetString(), start.GetProperty("step").GetInt32()));
        // Asking for an explicit step returns that step's body.
        Assert.Equal("Enter it", (await client.GetFromJsonAsync<JsonElement>("/wizard?wizard=setup&step=2")).GetProperty("body").GetString());

        // Advancing from step 1 answers with step 2 and stores it.
        var next = await (await client.PostAsJsonAsync("/wizard/advance", new { wizardName = "setup", step = 1 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, next.GetProperty("step").GetInt32());
        // Starting again without reset resumes at the stored step 2.
        Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>("/wizard/start?wizard=setup")).GetProperty("step").GetInt32());
        // reset=true sends the wizard back to step 1.
        Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>("/wizard/start?wizard=setup&reset=true")).GetProperty("step").GetInt32());
        // Only an admin may advance; an Editor is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Editor).PostAsJsonAsync("/wizard/advance", new { wizardName = "setup", step = 1 })).StatusCode);
    }

    [Fact]
    public async Task Global_properties_are_saved_and_read_by_collective_and_by_name()
    {
        var client = api.As(Roles.Admin);
        // Saves TenantId and ClientId under the collective Graph.
        Assert.True((await client.PostAsJsonAsync("/wizard/global-properties",
            new { collective = "Graph", properties = new Dictionary<string, string> { ["TenantId"] = "t1", ["ClientId"] = "c1" } })).IsSuccessStatusCode);
        // Saving by name overwrites TenantId and adds Theme without naming a collective.
        Assert.True((await client.PostAsJsonAsync("/wizard/global-properties-by-name",
            new { properties = new Dictionary<string, string> { ["TenantId"] = "t2", ["Theme"] = "dark" } })).IsSuccessStatusCode);

        var graph = (await client.GetFromJsonAsync<JsonElement>("/wizard/global-properties?collective=Graph")).GetProperty("properties");
        // Reading Graph returns t2, so the save by name changed the same TenantId stored under the
        // collective, while ClientId keeps c1.
        Assert.Equal(("t2", "c1"), (graph.GetProperty("TenantId").GetString(), graph.GetProperty("ClientId").GetString()));
        Assert.Contains("Graph", (await client.GetFromJsonAsync<List<string>>("/wizard/global-properties/collectives"))!);
        // The comma-separated names are trimmed, so the space before ClientId does not matter, and
        // exactly the two asked-for properties come back.
        var named = (await client.GetFromJsonAsync<JsonElement>("/wizard/global-properties-by-name?names=Theme,%20ClientId")).GetProperty("properties");
        Assert.Equal(("dark", 2), (named.GetProperty("Theme").GetString(), named.EnumerateObject().Count()));
        // A names list that is only whitespace answers BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/wizard/global-properties-by-name?names=%20")).StatusCode);
    }

    [Fact]
    public async Task Secret_properties_are_stored_protected_and_read_back_as_saved_by_either_side()
    {
        var client = api.As(Roles.Admin);
        // One secret is saved over HTTP and the other through the repository, so each read below
        // crosses from one path to the other.
        await client.PostAsJsonAsync("/wizard/global-properties-by-name", new { properties = new Dictionary<string, string> { ["CLIENT_SECRET"] = "s3" } });
        using var scope = api.Scope();
        var repo = scope.ServiceProvider.GetRequiredService<IM365StagingRepository>();
        await repo.SetGlobalPropertyAsync("ServiceNow_ClientSecret", "s4");

        // The raw column value starts with enc:, so the secret is not kept as the text that was
        // sent.
        Assert.StartsWith("enc:", await api.Db().ExecuteScalarAsync<string>("SELECT propertyvalue FROM systemglobalproperties WHERE propertyname = 'CLIENT_SECRET'"));
        // The repository reads back s3, the value saved over HTTP.
        Assert.Equal("s3", await repo.GetGlobalPropertyAsync("CLIENT_SECRET"));
        var named = (await client.GetFromJsonAsync<JsonElement>("/wizard/global-properties-by-name?names=CLIENT_SECRET,ServiceNow_ClientSecret")).GetProperty("properties");
        // The HTTP read returns s3 and also s4, the value saved through the repository.
        Assert.Equal(("s3", "s4"), (named.GetProperty("CLIENT_SECRET").GetString(), named.GetProperty("ServiceNow_ClientSecret").GetString()));
    }

    [Fact]
    public async Task A_template_is_saved_read_duplicated_published_reverted_and_deleted()
    {
        var client = api.As(Roles.Editor);
        // Creating a template answers with its new id, which the later steps build on.
        var id = (await (await client.PostAsJsonAsync("/test-script-template", new { name = "Smoke", content = "open app" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        Assert.Equal("open app", (await client.GetFromJsonAsync<JsonElement>($"/test-script-template/{id}")).GetProperty("content").GetString());

        var copy = await NewId(client, $"/test-script-template/{id}/duplicate");
        // A duplicate keeps the name and adds (copy).
        Assert.Equal("Smoke (copy)", (await client.GetFromJsonAsync<JsonElement>($"/test-script-template/{copy}")).GetProperty("name").GetString());
        // Publishing and then reverting each create a new id, and the reverted draft keeps the
        // name Smoke.
        var published = await NewId(client, $"/test-script-template/{id}/publish");
        var reverted = await NewId(client, $"/test-script-template/published/{published}/revert");
        Assert.Equal("Smoke", (await client.GetFromJsonAsync<JsonElement>($"/test-script-template/{reverted}")).GetProperty("name").GetString());

        // Once the published template is deleted, reverting it answers BadRequest.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/test-script-template/published/{published}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/test-script-template/published/{published}/revert", null)).StatusCode);
        // At this point the first template's id answers NotFound, while the copy can still be
        // deleted.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/test-script-template/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/test-script-template/{copy}")).StatusCode);
        // A Viewer may not duplicate a template.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Viewer).PostAsync($"/test-script-template/{reverted}/duplicate", null)).StatusCode);
    }

    [Fact]
    public async Task An_attachment_is_uploaded_and_deleted()
    {
        // Uploads the UTF-8 bytes of hi as base64 from an Editor client given the name ann and id
        // u1.
        var answer = await api.As(Roles.Editor, "ann", "u1").PostAsJsonAsync("/test-script-template/attachment",
            new { itemId = 9, fileName = "a.txt", contentType = "text/plain", data = Convert.ToBase64String("hi"u8.ToArray()) });
        var id = (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        await using var db = api.Db();
        var row = await db.QuerySingleAsync<(string, int?, byte[])>("SELECT tablename, itemid, data FROM testscriptattachment WHERE fileid = @id", new { id });
        // The stored row has a fixed table name and a null itemid, although itemId 9 was sent, and
        // its bytes decode back to hi.
        Assert.Equal(("BRIVELIN_TestScriptTask", (int?)null, "hi"), (row.Item1, row.Item2, System.Text.Encoding.UTF8.GetString(row.Item3)));

        // Another Editor client, created without a name or id, may delete the attachment, which
        // removes its row.
        Assert.Equal(HttpStatusCode.NoContent, (await api.As(Roles.Editor).DeleteAsync($"/test-script-template/attachment/{id}")).StatusCode);
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT count(*) FROM testscriptattachment WHERE fileid = @id", new { id }));
    }

    /// <summary>
    /// Posts with no body, requires OK and returns the newId field of the answer.
    /// </summary>
    private static async Task<int> NewId(HttpClient client, string url)
    {
        var answer = await client.PostAsync(url, null);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        return (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("newId").GetInt32();
    }
}
