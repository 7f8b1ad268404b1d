/*
 * Tests the connector run against a local stub host. StartStubAsync copies and optionally edits
 * the JSON fixture, then starts StubHost on a free port serving one row a page. It then points the
 * API's outside-service URLs at that host and sets six global properties through the staging
 * repository. Tests then run either the hosted ConnectorRunHost or a scoped ConnectorRun. They
 * check the outcome, the staged JSON, the endpoint log, the licence and install tables and the
 * last alert. Each test disposes its stub host with await using.
 */
using System.Text.Json.Nodes;
using Application.RepositoryInterfaces;
using Dapper;
using GALLANIX.Core.Web.Connectors;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Stubs;
using Xunit;

namespace Api.Tests;

[Collection("api")]
public sealed class ConnectorRunTests(ApiFactory api)
{
    /// <summary>The stand-in over stubs/connector-data.json (edited), one row a page, with the API pointed at it.</summary>
    private async Task<WebApplication> StartStubAsync(Action<JsonObject>? edit = null)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "stubs", "connector-data.json")))!.AsObject();
        // The edit applies to the parsed copy, so the fixture file in stubs is never changed. Each
        // call writes a fresh copy in the output directory.
        edit?.Invoke(data);
        var file = Path.Combine(AppContext.BaseDirectory, "connector-data.test.json");
        await File.WriteAllTextAsync(file, data.ToJsonString());
        // Port 0 lets the OS choose a free port; the bound address is only known in stub.Urls
        // after StartAsync. A page size of 1 makes every endpoint with more than one row page
        // through its results.
        var stub = StubHost.Build(["--urls", "http://127.0.0.1:0", "--ConnectorStub:DataFile", file, "--ConnectorStub:PageSize", "1"]);
        await stub.StartAsync();
        var url = stub.Urls.First();
        // Writes straight into the running API's configuration. These values stay set on the
        // shared factory for later tests. The ServiceNow path keeps its {instance} placeholder
        // exactly as written.
        var cfg = api.Services.GetRequiredService<IConfiguration>();
        foreach (var (key, path) in new[] { ("Graph", "/graph"), ("AzureResourceManager", "/arm"), ("Login", "/login"), ("ServiceNow", "/servicenow/{instance}") })
            cfg[$"OutsideServices:{key}"] = url + path;
        using var scope = api.Scope();
        var repo = scope.ServiceProvider.GetRequiredService<IM365StagingRepository>();
        foreach (var (name, value) in new[] { ("tennantID", "t1"), ("client_id", "c1"), ("CLIENT_SECRET", "s1"), ("ServiceNow_Name", "acme"), ("ServiceNow_ClientID", "c2"), ("ServiceNow_ClientSecret", "s2") })
            await repo.SetGlobalPropertyAsync(name, value);
        return stub;
    }

    [Fact]
    public async Task Daily_run_stores_every_endpoint_processes_licences_logs_and_posts_the_message()
    {
        await using var stub = await StartStubAsync();
        // The run host is the registered hosted service itself, not a fresh instance, so the
        // run-once-a-day check sees the state left by earlier calls.
        var host = api.Services.GetServices<IHostedService>().OfType<ConnectorRunHost>().Single();

        var outcome = await host.RunTodayAsync(default);

        Assert.NotNull(outcome);
        Assert.Equal(19, outcome.Endpoints.Count);
        Assert.All(outcome.Endpoints, e => Assert.True(e.Success, $"{e.Endpoint}: {e.Error}"));
        // A second call on the same day returns null: the run is not repeated.
        Assert.Null(await host.RunTodayAsync(default));
        await using var db = api.Db();
        // Counts the staging rows written under this run id, read from the outcome through
        // Dapper's anonymous-object parameter.
        Assert.Equal(20, await db.ExecuteScalarAsync<int>("SELECT count(*) FROM stg_graphjson WHERE runid = @RunId", new { outcome.RunId }));
        Assert.Equal(2, await db.ExecuteScalarAsync<int>("SELECT jsonb_array_length(jsonvalue::jsonb) FROM stg_graphjson WHERE endpoint = 'intuneDeviceDetail'"));
        // With one row a page, both asset rows, a1 and a2, must still be staged under this run.
        Assert.Equal(["a1", "a2"], await db.QueryAsync<string>("SELECT r ->> 'sys_id' FROM stg_graphjson, jsonb_array_elements(jsonvalue::jsonb) r WHERE endpoint = 'serviceNowAssets' AND runid = @RunId ORDER BY 1", new { outcome.RunId }));
        // Licence rows are built from the staged data: one SKU for the first user and two for the
        // second.
        Assert.Equal(["ann@example.com ENTERPRISEPACK", "bob@example.com ENTERPRISEPACK", "bob@example.com VISIOCLIENT"],
            await db.QueryAsync<string>("SELECT userprincipalname || ' ' || productname FROM o365_licence ORDER BY 1"));
        using var scope = api.Scope();
        var repo = scope.ServiceProvider.GetRequiredService<IM365StagingRepository>();
        Assert.Contains(await repo.GetLatestEndpointStatusAsync(), s => s.Endpoint == "users" && s.Success == true && s.RowCount == 2);
        // One successful log entry for each of the 19 endpoints of this run. The limit of 100 runs
        // is wide enough to include them.
        Assert.Equal(19, (await repo.GetRecentRunsAsync(100)).Count(r => r.RunId == outcome.RunId && r.Success == true));
        Assert.EndsWith("Exposures and recommendations are up to date.",
            await db.ExecuteScalarAsync<string>("SELECT message FROM a_alert ORDER BY alertid DESC LIMIT 1"));
    }

    [Fact]
    public async Task Every_intune_device_is_counted_and_its_installs_held_against_the_devices_of_the_run()
    {
        // Adds a third managed device with no installs in the fixture, so the device count and the
        // install count can differ from the stub's defaults.
        await using var stub = await StartStubAsync(d => d["graph/beta/deviceManagement/managedDevices"]!.AsArray()
            .Add(new JsonObject { ["id"] = "d3", ["deviceName"] = "PC-3", ["operatingSystem"] = "Windows" }));
        using var scope = api.Scope();
        var repo = scope.ServiceProvider.GetRequiredService<IM365StagingRepository>();

        // Calls ConnectorRun directly from a scope, which skips the hosted service's once-a-day
        // check.
        var outcome = await scope.ServiceProvider.GetRequiredService<ConnectorRun>().RunAsync();

        var apps = Assert.Single(await repo.GetRunEndpointsAsync(outcome.RunId), e => e.Endpoint == "intuneAppDevices");
        // Progress counts every device, the new one included: 3 of 3.
        Assert.Equal((true, 3, 3), (apps.Success, apps.ProgressCurrent, apps.ProgressTotal));
        await using var db = api.Db();
        Assert.Equal(["PC-1 Editor", "PC-1 Viewer", "PHONE-2 Editor"], await db.QueryAsync<string>("SELECT devicename || ' ' || appname FROM appastasis ORDER BY 1"));
        // The outcome's count of installs held must match what the repository counts afterwards.
        Assert.Equal((3L, 3L), (outcome.IntuneInstallsHeld, await repo.CountIntuneInstallsAsync()));
    }

    [Fact]
    public async Task An_endpoint_answering_an_error_is_recorded_failed_while_the_others_complete()
    {
        // Removing the fixture key makes the stub host answer 404 for the owned-SKU endpoint only.
        await using var stub = await StartStubAsync(d => d.Remove("graph/beta/subscribedSkus"));
        using var scope = api.Scope();

        var outcome = await scope.ServiceProvider.GetRequiredService<ConnectorRun>().RunAsync();

        // Only that endpoint fails; the error text carries the status code and its name.
        var failed = Assert.Single(outcome.Endpoints, e => !e.Success);
        Assert.Equal(("subscribedSkus", "The service answered 404 NotFound."), (failed.Endpoint, failed.Error));
        var logged = await scope.ServiceProvider.GetRequiredService<IM365StagingRepository>().GetRunEndpointsAsync(outcome.RunId);
        // 18 successful endpoints, the 19 minus the failed one, and the failure is also logged
        // with Success false.
        Assert.Equal(18, logged.Count(e => e.Success == true));
        Assert.Contains(logged, e => e.Endpoint == "subscribedSkus" && e.Success == false);
        await using var db = api.Db();
        Assert.Contains("The licences you own could not be read: The service answered 404 NotFound.",
            await db.ExecuteScalarAsync<string>("SELECT message FROM a_alert ORDER BY alertid DESC LIMIT 1"));
    }
}
