// User tab routes and the application repository over PostgreSQL.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Authorization;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Api.Tests;

[Collection("api")]
public sealed class UserLandingApplicationTests(ApiFactory api)
{
    /// <summary>
    /// Seeds a manager chain u1 to u2 to u3, where u3 has no manager. It also seeds app1 owned by
    /// u1, User properties of both Data and Tracker type, two bits and a site counter for app1, and
    /// asset pc1 of u1 that has app1.
    /// </summary>
    private async Task Seed()
    {
        await using var db = api.Db();
        await db.ExecuteAsync("""
TRUNCATE users, appgroup, a_collectionclass, a_collection, contacts, comments, application, property,
  applicationbit, appsitecounter, appdependency, asset, asset_application RESTART IDENTITY CASCADE;
INSERT INTO users (userid, username, email, manager, computername) VALUES
  ('u1', 'Ann', 'a@x.test', 'u2', 'PC-1'), ('u2', 'Bob', '', 'u3', NULL), ('u3', 'Cy', '', NULL, NULL);
INSERT INTO appgroup (name) VALUES ('Office');
INSERT INTO application VALUES ('app1', 'Word', '1.2', 1), ('app2', 'Excel', '2.0', 1);
INSERT INTO contacts (itemtype, itemid, contacttype, userid) VALUES ('Application', 'app1', 'Owner', 'u1');
INSERT INTO property (itemtype, itemid, propertyname, propertyvalue, "source", "type") VALUES
  ('User', 'u1', 'Floor', '3', 'hr', 'Data'), ('User', 'u1', 'Step', 'done', '', 'Tracker'),
  ('Application', 'app1', 'Vendor', 'MS', 'csv', 'Data');
INSERT INTO applicationbit VALUES ('app1', 'Net', 'Online', true), ('app1', 'Sec', 'Admin', false);
INSERT INTO a_collectionclass (name, defaultcollectiontype) VALUES ('Sites', 'Application');
INSERT INTO a_collection (collectionclassid, name) VALUES (1, 'London');
INSERT INTO appsitecounter VALUES ('app1', 1, 'ToBe', 4);
INSERT INTO asset VALUES ('pc1', 'PC-1', 'u1');
INSERT INTO asset_application VALUES ('pc1', 'app1');
""");
    }

    [Fact]
    public async Task User_tabs_return_what_was_stored_and_comments_round_trip()
    {
        await Seed();
        var c = api.As(Roles.Admin);
        var sys = await c.GetFromJsonAsync<JsonElement>("/usertab/u1/system");
        // The system tab reads the computername stored on the user row.
        Assert.Equal("PC-1", sys.GetProperty("computerName").GetString());
        var mgr = await c.GetFromJsonAsync<JsonElement>("/usertab/u1/managers");
        // The managers list climbs the chain from u1: Bob is u1's manager and Cy is Bob's. Cy has
        // no manager, so the list stops at two.
        Assert.Equal("Bob,Cy", string.Join(",", mgr.GetProperty("managers").EnumerateArray().Select(m => m.GetProperty("userName").GetString())));
        var own = await c.GetFromJsonAsync<JsonElement>("/usertab/u1/app-ownership");
        // Ownership comes from the contacts row with contacttype Owner for app1.
        Assert.Equal("app1", own.GetProperty("applicationIds")[0].GetString());
        var attr = await c.GetFromJsonAsync<JsonElement>("/usertab/u1/attributes");
        // The attributes tab shows the Data-type property Floor and the tracker tab the
        // Tracker-type entry done, so the type column splits the two lists.
        Assert.Equal("Floor", attr.GetProperty("properties")[0].GetProperty("propertyName").GetString());
        var tr = await c.GetFromJsonAsync<JsonElement>("/usertab/u1/tracker");
        Assert.Equal("done", tr.GetProperty("entries")[0].GetProperty("propertyValue").GetString());

        // A Viewer may not read comments and an Editor may not post them; only the admin's post
        // succeeds, with NoContent.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Viewer).GetAsync("/usertab/u1/comments")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Editor).PostAsJsonAsync("/usertab/u1/comments", new { comment = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync("/usertab/u1/comments", new { comment = "Left" })).StatusCode);
        var com = await api.As(Roles.Editor).GetFromJsonAsync<JsonElement>("/usertab/u1/comments");
        // An Editor can read comments, and the stored author is ann, the admin client that posted.
        Assert.Equal(("Left", "ann"), (com.GetProperty("comments")[0].GetProperty("comment").GetString(), com.GetProperty("comments")[0].GetProperty("createdBy").GetString()));
    }

    [Fact]
    public async Task Application_repository_reads_and_changes_dependencies()
    {
        await Seed();
        using var scope = api.Scope();
        var repo = scope.ServiceProvider.GetRequiredService<IApplicationRepository>();
        // Attributes combine app1's bits with its properties; Vendor is the only property stored
        // for app1.
        var attrs = await repo.GetAttributesAsync("app1");
        Assert.Equal(("1", "#4e79a7"), (attrs.Bits[0].Value, attrs.Bits[0].Rgb));
        Assert.Equal("Vendor", attrs.Properties[0].PropertyName);
        var dist = await repo.GetDistributionAsync("app1", "ToBe");
        // The ToBe distribution names the app's group Office, has a row for collection London from
        // the site counter, and totals 4.
        Assert.Equal(("Office", "London", 4), (dist.AppGroupName, dist.Rows[0].Name, dist.Total));

        // The last argument records ann as the user who added the dependency.
        await repo.AddDependencyAsync("app1", "app2", "Requires", "ann");
        var deps = await repo.GetDependenciesAsync("app1");
        // The new dependency appears under DependsOn with its deploy type, and the available list
        // has two entries with two applications seeded.
        Assert.Equal(("app2", "Requires", 2), (deps.DependsOn[0].AppId, deps.DependsOn[0].DeployType, deps.AvailableApps.Count));
        // The same link seen from app2 appears under IsDependencyFor.
        Assert.Equal("app1", (await repo.GetDependenciesAsync("app2")).IsDependencyFor[0].AppId);
        await repo.RemoveDependencyAsync("app1", "app2");
        Assert.Empty((await repo.GetDependenciesAsync("app1")).DependsOn);

        var info = await repo.GetProductInfoAsync("app1");
        // With no product data stored, app1's info carries its name but Matched is false.
        Assert.Equal(("Word", false), (info.AppName, info.Matched));
        // An unknown id still returns an object echoing that id rather than null.
        Assert.Equal("nope", (await repo.GetProductInfoAsync("nope")).ApplicationId);
    }

    [Fact]
    public async Task Landing_pages_and_insights_read_what_was_stored()
    {
        await Seed();
        // Adds class 2 _Dev, collection Paris in class 1 and Hidden in class 2, and puts app1 into
        // collection 1, London.
        await api.Db().ExecuteAsync("INSERT INTO a_collectionclass (name, defaultcollectiontype) VALUES ('_Dev', 'Application'); INSERT INTO a_collection (collectionclassid, name) VALUES (1, 'Paris'), (2, 'Hidden'); INSERT INTO a_collectionitem VALUES (1, 'app1')");
        using var scope = api.Scope();
        var landing = scope.ServiceProvider.GetRequiredService<ILandingService>();
        Assert.Equal(("Word", "Office"), ((await landing.GetApplicationAsync("app1"))!.Name, (await landing.GetApplicationAsync("app1"))!.AppGroupName));
        // Both seeded applications sit in group 1, so its AppCount is 2.
        Assert.Equal(2, (await landing.GetAppGroupAsync(1))!.AppCount);
        Assert.Equal("u1", (await landing.GetAssetAsync("pc1"))!.UserId);
        Assert.Equal("Ann", (await landing.GetUserAsync("u1"))!.UserName);
        // Each count comes from the single asset_application link of pc1 with app1 and from pc1
        // being owned by u1.
        Assert.Equal(1, (await landing.GetAssetInsightsAsync("pc1"))!.AppCount);
        Assert.Equal(1, (await landing.GetUserInsightsAsync("u1"))!.AssetCount);
        Assert.Equal(1, (await landing.GetApplicationInsightsAsync("app1"))!.AssetCount);
        // An unknown application id gives null rather than an empty object.
        Assert.Null(await landing.GetApplicationAsync("nope"));
        // London never appears because app1 already belongs to it; passing true adds Hidden, the
        // collection in class _Dev, to Paris.
        Assert.Equal(["Paris"], (await landing.GetCollectionOptionsAsync("app1", "Application", false)).Select(o => o.Name));
        Assert.Equal(["Hidden", "Paris"], (await landing.GetCollectionOptionsAsync("app1", "Application", true)).Select(o => o.Name).Order());
    }
}
