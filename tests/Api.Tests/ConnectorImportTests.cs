/*
 * Tests the CSV import routes end to end against the test database. Each test truncates and seeds
 * the pipe tables directly, so that the pipe run after an import calls a SQL function defined in
 * the seed. Upload builds the multipart form, zipping it when asked. A process or usage call
 * answers 202 with a run id, and Finished polls that run until it is completed or failed. The
 * assertions then read the run's steps and message and the rows the import and the pipe wrote.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using API.Authorization;
using Application.Dtos;
using Dapper;
using Xunit;

namespace Api.Tests;

/// <summary>
/// Joining the shared "api" collection gives every class in it one ApiFactory, so the schema is
/// rebuilt once. xUnit does not run tests of one collection in parallel, which these tests need
/// because each one truncates tables the others also use.
/// </summary>
[Collection("api")]
public sealed class ConnectorImportTests(ApiFactory api)
{
    /// <summary>
    /// Builds a form with one part named "file" carrying the given file name. When zipped, the CSV
    /// becomes an archive entry named export.csv, while the part keeps the name passed in, for
    /// example licences.zip.
    /// </summary>
    private static MultipartFormDataContent Upload(string csv, string name = "export.csv", bool zip = false)
    {
        var bytes = Encoding.UTF8.GetBytes(csv);
        if (zip)
        {
            using var ms = new MemoryStream();
            // The third argument leaves the memory stream open, and disposing the archive before
            // ToArray is what writes its directory. Without that, the bytes read would not be a
            // complete zip.
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry("export.csv").Open())
                entry.Write(bytes);
            bytes = ms.ToArray();
        }
        return new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };
    }

    /// <summary>
    /// Reads the 202 body once and passes it on, because a test that also needs the body's counts
    /// cannot read the content twice.
    /// </summary>
    private async Task<ImportRunDto> Finished(HttpResponseMessage accepted)
        => await Finished(accepted, await accepted.Content.ReadFromJsonAsync<JsonElement>());

    /// <summary>The run, followed by the run id of its 202 through GET /Connector/runs/{runId}.</summary>
    private async Task<ImportRunDto> Finished(HttpResponseMessage accepted, JsonElement body)
    {
        // Checks the 202 first, so a refused upload fails here with a clear status rather than at
        // GetProperty on an error body.
        Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
        var route = $"/Connector/runs/{body.GetProperty("runId").GetString()}";
        var client = api.As(Roles.Admin);
        ImportRunDto run;
        // Polls at most 301 times with a 100 ms pause between polls, about 30 seconds in all. On
        // timeout it returns the last run, still pending, so the caller's status assertion is what
        // reports it.
        for (var i = 0; (run = (await client.GetFromJsonAsync<ImportRunDto>(route))!).Status is not ("completed" or "failed") && i < 300; i++)
            await Task.Delay(100);
        return run;
    }

    [Fact]
    public async Task Microsoft_365_csvs_are_staged_filtered_by_domain_and_built_into_licence_rows_then_the_connector_pipe_runs()
    {
        // The seed wires pipe 1 (type Connector) to step 'collection' 1, which holds event 1,
        // whose function upper-cases o365_user.displayname. The ANN check at the end therefore
        // proves the pipe ran after the users were loaded.
        await using (var db = api.Db())
            await db.ExecuteAsync("""
TRUNCATE a_pipe, a_pipestep, a_event, a_eventcollection, a_eventcollectionitem, a_alert, a_o365servicesfrendlynames;
INSERT INTO a_o365servicesfrendlynames (product_display_name, string_id, guid) VALUES ('Office 365 E3', 'ENTERPRISEPACK', 'sku-e3');
CREATE OR REPLACE FUNCTION test_refresh_exposures() RETURNS void LANGUAGE sql AS $$ UPDATE o365_user SET displayname = upper(displayname) $$;
INSERT INTO a_event VALUES (1, 'Refresh exposures', 'test_refresh_exposures');
INSERT INTO a_eventcollection VALUES (1, 'Exposures');
INSERT INTO a_eventcollectionitem VALUES (1, 1, 1);
INSERT INTO a_pipe (pipeid, name, pipetype) VALUES (1, 'Connector', 'Connector');
INSERT INTO a_pipestep VALUES (1, 1, 'collection', 1);
""");
        var admin = api.As(Roles.Admin);
        // A mailboxes file with only an Id column and an empty users file are both expected to be
        // refused with 400 before anything is staged.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/Connector/csv/mailboxes", Upload("Id\n1\n"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/Connector/csv/users", Upload(""))).StatusCode);

        // Uses CRLF line ends and a quoted display name that contains a comma, which must stay one
        // field. The two users are in two different domains.
        Assert.True((await admin.PostAsync("/Connector/csv/users", Upload("Id,User Principal Name,Display Name\r\na,ann@contoso.com,Ann\r\nb,bob@fabrikam.com,\"Bob, B\"\r\n"))).IsSuccessStatusCode);
        // The licence file goes through the zip path, and both users get the SKU whose name
        // mapping the seed inserted.
        Assert.True((await admin.PostAsync("/Connector/csv/licenseDetails", Upload("msid,skuId,skuPartNumber\na,sku-e3,ENTERPRISEPACK\nb,sku-e3,ENTERPRISEPACK\n", "licences.zip", zip: true))).IsSuccessStatusCode);
        Assert.True((await admin.PostAsync("/Connector/csv/activeUserDetail", Upload("User Principal Name,Last Activity Date\nann@contoso.com,2026-12-01\n"))).IsSuccessStatusCode);
        Assert.True((await admin.PostAsync("/Connector/csv/appUserDetail", Upload("User Principal Name,Outlook\nann@contoso.com,Yes\n"))).IsSuccessStatusCode);

        var status = await admin.GetFromJsonAsync<JsonElement>("/Connector/csv/status");
        Assert.True(status.GetProperty("hasM365Files").GetBoolean());
        var domains = await admin.GetFromJsonAsync<JsonElement>("/Connector/csv/domains");
        // Domains are the parts after @ of the staged user principal names, one entry each. They
        // are sorted here because the route's order is not asserted.
        Assert.Equal(["contoso.com", "fabrikam.com"], domains.GetProperty("domains").EnumerateArray().Select(d => d.GetProperty("value").GetString()).Order());

        // Choosing a domain that none of the staged users has is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/Connector/csv/process", new { domains = new[] { "nowhere.org" } })).StatusCode);
        var run = await Finished(await admin.PostAsJsonAsync("/Connector/csv/process", new { domains = new[] { "contoso.com" } }));

        Assert.Equal("completed", run.Status);
        // "1 of 2": only the first domain was chosen, so the second user is dropped even though
        // its licence row was uploaded.
        Assert.StartsWith("Done — files processed and the Connector pipe completed. Only the users of the 1 chosen domain(s) were loaded: 1 of 2.", run.Result!.Message);
        // Three import steps, then the label of event 1, which shows the pipe's collection step
        // expanded into its event.
        Assert.Equal(["Users", "Licences", "Activity", "Refresh exposures"], run.Steps.Select(s => s.Label));
        Assert.All(run.Steps, s => Assert.Equal("done", s.Status));
        await using var check = api.Db();
        // QuerySingle proves there is exactly one licence row. The product name comes from the
        // seeded mapping table, not from the uploaded SKU part number.
        Assert.Equal(("ann@contoso.com", "Office 365 E3"), await check.QuerySingleAsync<(string, string)>("SELECT userprincipalname, productname FROM o365_licence"));
        Assert.Equal("ANN", await check.QuerySingleAsync<string>("SELECT displayname FROM o365_user"));
        // The alert is filed under u1, the default userId that api.As puts in the token.
        Assert.Equal("Microsoft 365 import finished", await check.QuerySingleAsync<string>("SELECT title FROM a_alert WHERE userid = 'u1'"));
    }

    [Fact]
    public async Task Azure_usage_loads_per_subscription_month_is_processed_and_a_failing_pipe_step_is_reported()
    {
        // Pipe 2 is the ConnectorAzure pipe, with one 'event' step that calls a function which
        // always raises an exception, so the run must report a pipe failure.
        await using (var db = api.Db())
            await db.ExecuteAsync("""
TRUNCATE a_pipe, a_pipestep, a_event, azure_dailyusage;
CREATE OR REPLACE FUNCTION test_savings() RETURNS void LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'no rates loaded'; END $$;
INSERT INTO a_event VALUES (7, 'Work out savings', 'test_savings');
INSERT INTO a_pipe (pipeid, name, pipetype) VALUES (2, 'Azure', 'ConnectorAzure');
INSERT INTO a_pipestep VALUES (2, 1, 'event', 7);
""");
        var admin = api.As(Roles.Admin);
        // A usage file without the subscription, date, category and cost columns is refused with
        // 400. An unknown run id gives 404 rather than an empty run.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/Connector/azure/usage", Upload("Name,Cost\nvm,1\n"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/Connector/runs/no-such-run")).StatusCode);

        // Four rows: two in one month, one in the next and one whose date does not parse.
        var accepted = await admin.PostAsync("/Connector/azure/usage", Upload(
            "SubscriptionId,Date,MeterCategory,CostInBillingCurrency\ns1,2026-11-02,Storage,1.5\ns1,2026-11-03,Storage,2\ns1,2026-12-01,Compute,4\ns1,not a date,Storage,9\n"));
        var body = await accepted.Content.ReadFromJsonAsync<JsonElement>();
        // The 202 body counts 3 rows loaded, 2 subscription months and 1 row skipped, the
        // unparsable one.
        Assert.Equal((3, 2, 1), (body.GetProperty("rows").GetInt32(), body.GetProperty("months").GetInt32(), body.GetProperty("skipped").GetInt32()));
        var run = await Finished(accepted, body);

        // The import still ends "completed"; the failing pipe step shows only in EventFailed and
        // in the message.
        Assert.Equal("completed", run.Status);
        Assert.True(run.Result!.EventFailed);
        // The message names the step number, the event label and the SQLSTATE. P0001 is what
        // PostgreSQL gives a RAISE EXCEPTION that sets no code.
        Assert.Contains("the Azure pipe failed at step 1 (Work out savings): P0001: no rates loaded", run.Result.Message);
        Assert.NotNull(run.PipeRunId);
        // Worked sum: the Storage summary is 1.5 + 2 = 3.5. The skipped row's 9 is not counted.
        Assert.Equal(3.5, await api.Db().QuerySingleAsync<double>("SELECT cost FROM azure_usagesummary WHERE metercategory = 'Storage'"));
    }
}
