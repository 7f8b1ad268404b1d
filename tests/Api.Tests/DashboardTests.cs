/*
 * Tests the dashboard routes, and the settings repository and the dashboard and object services
 * resolved from a scope. Seed truncates with RESTART IDENTITY and deletes all global properties,
 * so ids restart and no target OS choice is left over. It inserts dashboard 1 (reference COSTS)
 * whose one item query echoes its markers and the caller, one EUR currency at rate 0.5, one top
 * menu and one device class. HTTP calls check role gates and response shapes; the service calls
 * cover operations driven directly through the services.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Authorization;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Api.Tests;

[Collection("api")]
public sealed class DashboardTests(ApiFactory api)
{
    private async Task Seed()
    {
        await using var db = api.Db();
        await db.ExecuteAsync("""
TRUNCATE users, brivelin_dashboard, dashboard_snapshot, dashboard_recipient, a_menu, a_menuuserpin, a_project,
         a_collectionclass, os, currency RESTART IDENTITY CASCADE;
DELETE FROM systemglobalproperties;
INSERT INTO users VALUES ('u1', 'Ann', 'ann@x.test'), ('u4', 'Eve', 'eve@x.test');
INSERT INTO currency VALUES ('EUR', '€', 0.5, true);
INSERT INTO brivelin_dashboard ("type", json, title, reference, "role") VALUES ('Standard',
    '{"Items":[{"Uuid":"spend","Title":"Spend","Query":"SELECT @Team AS team, 10.0 AS cost, @AuthUser AS who","MoneyColumns":["cost"]}]}',
    'Costs', 'COSTS', '1,2');
INSERT INTO a_menu (name, url) VALUES ('Reports', '');
INSERT INTO a_collectionclass (name, defaultcollectiontype) VALUES ('Models', 'Device');
""");
    }

    [Fact]
    public async Task A_stored_dashboard_is_returned_and_an_unknown_one_is_404()
    {
        await Seed();
        // The reference is sent in lower case and still finds COSTS. An unknown id is 404, not an
        // empty body.
        var dashboard = await api.As(Roles.Viewer).GetFromJsonAsync<JsonElement>("/Dashboard?ref=costs");
        Assert.Equal(("Costs", "Spend"), (dashboard.GetProperty("title").GetString(), dashboard.GetProperty("items")[0].GetProperty("title").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await api.As().GetAsync("/Dashboard?id=9")).StatusCode);
    }

    [Fact]
    public async Task Item_data_comes_back_with_money_converted_and_a_pin_handed_out()
    {
        await Seed();
        // The markers object supplies @Team. The answer hands out a pin in the X-Pin header.
        var answer = await api.As(Roles.Viewer).PostAsJsonAsync("/Dashboard/itemdata", new { dashboardItemId = "spend", markers = new { Team = "Sales" } });
        Assert.True(answer.Headers.Contains("X-Pin"));
        var data = await answer.Content.ReadFromJsonAsync<JsonElement>();
        var row = data.GetProperty("rows")[0];
        // Worked value: the cost of 10.0 is a money column, and 10.0 × 0.5 (the EUR rate) gives
        // 5.0. "who" is the token's name claim, not its user id.
        Assert.Equal(("Sales", 5.0m, "ann", "EUR"), (row.GetProperty("team").GetString(), row.GetProperty("cost").GetDecimal(), row.GetProperty("who").GetString(), data.GetProperty("currency").GetString()));
    }

    [Fact]
    public async Task Flags_and_roles_are_set_by_admins_only()
    {
        await Seed();
        // Both admin PATCHes answer 204; the same roles change from an editor is 403.
        Assert.Equal(HttpStatusCode.NoContent, (await api.As().PatchAsJsonAsync("/Dashboard/1/bit", new { field = "Pinned", state = true })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await api.As().PatchAsJsonAsync("/Dashboard/1/roles", new { roles = "1" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Editor).PatchAsJsonAsync("/Dashboard/1/roles", new { roles = "3" })).StatusCode);
        var dashboard = await api.As().GetFromJsonAsync<JsonElement>("/Dashboard?id=1");
        // Bits come back as one JSON string with this exact spacing, and role is the string just
        // set.
        Assert.Equal(("1", """{"Pinned": true}"""), (dashboard.GetProperty("role").GetString(), dashboard.GetProperty("bits").GetString()));
    }

    [Fact]
    public async Task A_snapshot_is_created_and_read_back_and_end_users_see_only_their_own()
    {
        await Seed();
        var editor = api.As(Roles.Editor, userId: "u2");
        // A blank dashRef is 400. A token with an empty userId is 401, because a snapshot needs an
        // owner.
        Assert.Equal(HttpStatusCode.BadRequest, (await editor.PostAsJsonAsync("/Dashboard/snapshot", new { dashRef = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.As(Roles.Editor, userId: "").PostAsJsonAsync("/Dashboard/snapshot", new { dashRef = "COSTS" })).StatusCode);
        var id = (await (await editor.PostAsJsonAsync("/Dashboard/snapshot", new { dashRef = "COSTS", name = "Q1", data = "{}" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        Assert.Equal("Q1", (await editor.GetFromJsonAsync<JsonElement>($"/Dashboard/snapshot/{id}")).GetProperty("name").GetString());

        // Inserted directly with owner u4. With identity restarted and one earlier snapshot, it
        // gets id + 1.
        await api.Db().ExecuteAsync("INSERT INTO dashboard_snapshot (dashref, name, createdby) VALUES ('COSTS', 'Mine', 'u4')");
        var endUser = api.As(Roles.EndUser, userId: "u4");
        // An end user cannot open another user's snapshot (404) but can open their own.
        Assert.Equal(HttpStatusCode.NotFound, (await endUser.GetAsync($"/Dashboard/snapshot/{id}")).StatusCode);
        Assert.Equal("Mine", (await endUser.GetFromJsonAsync<JsonElement>($"/Dashboard/snapshot/{id + 1}")).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Recipients_are_added_listed_and_removed()
    {
        await Seed();
        var admin = api.As();
        // An empty userId is 400. Recipients are keyed by user id in the delete path, and the
        // listed name is taken from the users table.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/Dashboard/COSTS/recipients", new { userId = "" })).StatusCode);
        await admin.PostAsJsonAsync("/Dashboard/COSTS/recipients", new { userId = "u1" });
        Assert.Equal("Ann", (await admin.GetFromJsonAsync<JsonElement>("/Dashboard/COSTS/recipients"))[0].GetProperty("userName").GetString());
        await admin.DeleteAsync("/Dashboard/COSTS/recipients/u1");
        Assert.Equal(0, (await admin.GetFromJsonAsync<JsonElement>("/Dashboard/COSTS/recipients")).GetArrayLength());
    }

    [Fact]
    public async Task Settings_duplicate_rename_and_list_dashboards()
    {
        await Seed();
        using var scope = api.Scope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        // Copying dashboard 1 gives id 2 and also adds a menu row under parent 1 whose url is
        // /dashboard/ followed by the new reference.
        var copy = await settings.DuplicateDashboardAsync(1, new DashboardDuplicateRequest { Title = "Costs 2", Reference = "COSTS_2", MenuParentId = 1 });
        Assert.Equal(("COSTS_2", 2), (copy!.Reference, copy.Id));
        // Dapper binds @MenuId from the copy's MenuId property.
        Assert.Equal("/dashboard/COSTS_2", await api.Db().ExecuteScalarAsync<string>("SELECT url::text FROM a_menu WHERE menuid = @MenuId", copy));
        // A reference that differs from an existing one only in case throws, so references are
        // compared regardless of case. A missing source dashboard gives null rather than an
        // exception.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.DuplicateDashboardAsync(1, new DashboardDuplicateRequest { Title = "x", Reference = "costs_2" }));
        Assert.Null(await settings.DuplicateDashboardAsync(9, new DashboardDuplicateRequest { Title = "x", Reference = "X9" }));

        // The new title is trimmed, and the dashboard list then returns both titles in this order.
        Assert.Equal("Spend plan", (await settings.RenameDashboardAsync(2, " Spend plan "))!.Title);
        Assert.Equal(["Costs", "Spend plan"], (await settings.GetDashboardsAsync()).Select(d => d.Title));
    }

    [Fact]
    public async Task Settings_create_a_class_with_a_reference_and_refuse_bad_names()
    {
        await Seed();
        using var scope = api.Scope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        // Worked value: "Old laptops" becomes OLD_LAPTOPS (upper case, space to underscore). The
        // lower-case type "device" is accepted.
        var created = await settings.CreateClassAsync(new ClassCreateRequest { Name = "Old laptops", Type = "device" });
        Assert.Equal("OLD_LAPTOPS", created.ClassRef);
        // Refused names: blank, 101 characters, a leading underscore, and a name that clashes with
        // the class just made when case is ignored.
        foreach (var name in new[] { " ", new string('x', 101), "_hidden", "old laptops" })
            await Assert.ThrowsAsync<ArgumentException>(() => settings.CreateClassAsync(new ClassCreateRequest { Name = name, Type = "Device" }));
        // A type outside the known ones is refused the same way.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.CreateClassAsync(new ClassCreateRequest { Name = "New", Type = "Printer" }));
    }

    [Fact]
    public async Task Settings_target_os_is_chosen_from_the_lifecycle_list()
    {
        await Seed();
        // With identity restarted these rows get ids 1 to 3, in the order listed.
        await api.Db().ExecuteAsync("""
INSERT INTO os (os, "version", buildnumber, insupport, releasedate) VALUES
 ('Windows 11', '23H2', '22631', true, '2023-10-31'), ('Windows 11', '24H2', '26100', true, '2024-10-01'), ('Windows 10', '22H2', '10.0.1', true, '2022-10-18');
""");
        using var scope = api.Scope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        var before = await settings.GetTargetOsAsync();
        // With no stored choice, row 2 is offered as the default, Chosen is false, and only rows 1
        // and 2 are choices.
        Assert.Equal((2, false, 2), (before.TargetOsId, before.Chosen, before.Choices.Count));
        // The choice is stored as the global property RefreshOS:TargetOs, readable through the
        // wizard route under the Settings collective.
        await settings.SetTargetOsAsync(1);
        Assert.Equal((1, true), ((await settings.GetTargetOsAsync()).TargetOsId, (await settings.GetTargetOsAsync()).Chosen));
        var kept = await api.As().GetFromJsonAsync<JsonElement>("/wizard/global-properties?collective=Settings");
        Assert.Equal("1", kept.GetProperty("properties").GetProperty("RefreshOS:TargetOs").GetString());
        // Row 3 is not among the choices, so choosing it throws.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.SetTargetOsAsync(3));
    }

    [Fact]
    public async Task Dashboard_service_reads_by_role_and_runs_an_items_query_with_markers()
    {
        await Seed();
        // Replaces the item query with one that echoes @Team and @RoleId.
        await api.Db().ExecuteAsync("""UPDATE brivelin_dashboard SET json = '{"Items":[{"Uuid":"a1","Query":"SELECT @Team AS team, @RoleId AS role"}]}'""");
        using var scope = api.Scope();
        var svc = scope.ServiceProvider.GetRequiredService<IBrivelinDashboardService>();
        // The same dashboard is returned for the Editor role and null for the Viewer role.
        Assert.Equal(1, (await svc.GetDashboardAsync("COSTS", null, "ann", "u1", Roles.Editor, new())).Id);
        Assert.Null(await svc.GetDashboardAsync("COSTS", null, "ann", "u1", Roles.Viewer, new()));
        var data = await svc.GetItemDataAsync(new BrivelinItemDataRequest { DashboardId = 1, ItemUuid = "a1", Markers = new() { ["Team"] = "Ops" } }, "ann", "u1", Roles.Admin);
        // @RoleId is bound as an integer: it comes back as 1 for the Roles.Admin value passed in.
        Assert.Equal(("Ops", 1), ((string)data.Rows[0]["team"]!, (int)data.Rows[0]["role"]!));
        // A writing statement is refused in the preview result's Error, which mentions read-only,
        // rather than by an exception.
        var refused = await svc.GetPreviewDataAsync(new BrivelinPreviewDataRequest { Query = "DELETE FROM users" }, "ann", "u1", Roles.Admin);
        Assert.Contains("read-only", refused.Error);
    }

    [Fact]
    public async Task A_draft_is_reviewed_published_versioned_and_restored()
    {
        await Seed();
        using var scope = api.Scope();
        var svc = scope.ServiceProvider.GetRequiredService<IBrivelinDashboardService>();
        await svc.SaveDraftAsync(1, new BrivelinDraftSaveRequest { Json = """{"Items":[{"Uuid":"b","Query":"SELECT nope"}]}""" }, "ann");
        // Publishing reviews every item query first. The invalid draft is not published, and its
        // one item carries the query error.
        var failed = await svc.PublishDraftAsync(1, new BrivelinPublishRequest(), "ann", "u1", Roles.Admin);
        Assert.False(failed.Published);
        Assert.NotNull(Assert.Single(failed.Review.Items).Error);

        await svc.SaveDraftAsync(1, new BrivelinDraftSaveRequest { Json = """{"Items":[{"Uuid":"b","Query":"SELECT 1 AS one"}]}""" }, "ann");
        var published = await svc.PublishDraftAsync(1, new BrivelinPublishRequest { Note = "v2" }, "ann", "u1", Roles.Admin);
        Assert.True(published.Published);
        // After the publish, the schema's Json holds the new query, and the HTTP routes serve item
        // "b" at once.
        Assert.Contains("SELECT 1", (await svc.GetSchemaAsync(1)).Json);
        var page = api.As(Roles.Viewer);
        Assert.Equal("b", (await page.GetFromJsonAsync<JsonElement>("/Dashboard?ref=COSTS")).GetProperty("items")[0].GetProperty("id").GetString());
        var data = await (await page.PostAsJsonAsync("/Dashboard/itemdata", new { dashboardItemId = "b" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, data.GetProperty("rows")[0].GetProperty("one").GetInt32());
        // Only the successful publish made a version; the refused one made none.
        var version = Assert.Single(await svc.GetVersionsAsync(1));
        // Restoring puts the old JSON, with the Spend item, into the draft, not into the published
        // schema. Discarding clears the draft to null.
        await svc.RestoreVersionAsync(1, version.VersionId, "ann");
        Assert.Contains("Spend", (await svc.GetSchemaAsync(1)).DraftJson);
        await svc.DiscardDraftAsync(1);
        Assert.Null((await svc.GetSchemaAsync(1)).DraftJson);
    }

    [Fact]
    public async Task Dashboard_service_saves_lists_menus_and_options_and_objects_are_kept()
    {
        await Seed();
        using var scope = api.Scope();
        var svc = scope.ServiceProvider.GetRequiredService<IBrivelinDashboardService>();
        // A new save returns its id. Saving with an id that does not exist returns Id 0 instead of
        // creating a row.
        var id = (await svc.SaveAsync(new BrivelinSaveRequest { Title = "New", Reference = "NEW", Json = "{}" })).Id;
        Assert.Equal("New", (await svc.GetSchemaAsync(id)).Title);
        Assert.Equal(0, (await svc.SaveAsync(new BrivelinSaveRequest { Id = 99, Title = "Gone", Json = "{}" })).Id);
        await svc.DeleteAsync(id);
        // Adds a child menu under menu 1 and a collection with a cref, for the menu and collection
        // lookups below.
        await api.Db().ExecuteAsync("INSERT INTO a_menu (parentid, name, url) VALUES (1, 'Costs', '/dashboard/COSTS'); INSERT INTO a_collection (collectionclassid, name, cref) VALUES (1, 'Old', 'MODELS_OLD')");
        // The menu comes back as one JSON string, with each menu's children nested under its
        // parent.
        Assert.Equal("""[{"id":1,"name":"Reports","url":"","active":true,"children":[{"id":2,"name":"Costs","url":"/dashboard/COSTS","active":true,"children":[]}]}]""", await svc.GetMenuJsonAsync(null, true, null));
        Assert.Equal("Models", Assert.Single(await svc.GetClassOptionsAsync()).Name);
        Assert.Equal("MODELS_OLD", Assert.Single(await svc.GetClassCollectionsAsync(1)).CRef);
        // The class ref is the class name in upper case: Models gives MODELS.
        Assert.Equal("MODELS", (await svc.GetCollectionRefAsync(1))!.ClassRef);

        var objects = scope.ServiceProvider.GetRequiredService<IBrivelinObjectService>();
        // A duplicate gets " (copy)" after the name. After a delete, Get returns null.
        var objectId = await objects.SaveAsync(new BrivelinObjectSaveRequest { Name = "Chart", Type = "bar" });
        var copy = await objects.DuplicateAsync(objectId);
        Assert.Equal("Chart (copy)", (await objects.GetAsync(copy))!.Name);
        await objects.DeleteAsync(objectId);
        Assert.Null(await objects.GetAsync(objectId));
    }
}
