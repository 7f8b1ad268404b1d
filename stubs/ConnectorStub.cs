/*
 * STAND-IN for Microsoft Graph, Azure Resource Manager, ServiceNow and their token endpoints (not
 * the real services). Token endpoints issue client-credential tokens; every other path (under
 * graph/, arm/ or servicenow/{instance}/) needs one of them and answers the entry of that path in
 * the JSON data file (ConnectorStub:DataFile, read on each request): an object as it stands, a list
 * in pages (Graph and ARM by $skiptoken with a next link, ServiceNow by sysparm_offset/limit, each
 * row holding only the sysparm_fields asked for). A path with no entry answers 404.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Primitives;

namespace Stubs;

public static class ConnectorStub
{
    private static readonly ConcurrentDictionary<string, bool> Issued = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/login/{tenant}/oauth2/v2.0/token", IssueAsync);
        app.MapPost("/servicenow/{instance}/oauth_token.do", IssueAsync);
        app.MapMethods("/{**path}", ["GET", "POST"], Serve);
    }

    private static async Task<IResult> IssueAsync(HttpRequest req)
    {
        var form = await req.ReadFormAsync();
        if (form["grant_type"] != "client_credentials" || StringValues.IsNullOrEmpty(form["client_id"]) || StringValues.IsNullOrEmpty(form["client_secret"]))
            return Results.BadRequest(new { error = "invalid_client" });
        var token = Guid.NewGuid().ToString("N");
        Issued[token] = true;
        return Results.Ok(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
    }

    private static IResult Serve(string path, HttpRequest req, IConfiguration cfg, IWebHostEnvironment env)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !Issued.ContainsKey(auth[7..])) return Results.Unauthorized();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(env.ContentRootPath, cfg["ConnectorStub:DataFile"]!)))!;
        var entry = data[path];
        if (entry is null) return Results.NotFound(new { error = new { code = "ResourceNotFound", message = $"No data for {path}." } });
        if (entry is not JsonArray list) return Results.Text(entry.ToJsonString(), "application/json");

        var q = req.Query;
        JsonArray Slice(int skip, int take) => new(list.Skip(skip).Take(take).Select(n => n?.DeepClone()).ToArray());
        if (path.StartsWith("servicenow/"))
        {
            var offset = int.TryParse(q["sysparm_offset"], out var o) ? o : 0;
            var limit = int.TryParse(q["sysparm_limit"], out var l) ? l : list.Count;
            var rows = Slice(offset, limit);
            var fields = q["sysparm_fields"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var row in fields.Length == 0 ? [] : rows.OfType<JsonObject>())
                foreach (var key in row.Select(p => p.Key).Except(fields).ToList()) row.Remove(key);
            return Results.Text(new JsonObject { ["result"] = rows }.ToJsonString(), "application/json");
        }
        var size = cfg.GetValue("ConnectorStub:PageSize", 100);
        var from = int.TryParse(q["$skiptoken"], out var s) ? s : 0;
        var page = new JsonObject { ["value"] = Slice(from, size) };
        if (from + size < list.Count)
            page[path.StartsWith("arm/") ? "nextLink" : "@odata.nextLink"] = $"{req.Scheme}://{req.Host}/{path}" +
                QueryString.Create(q.Where(k => k.Key != "$skiptoken").Append(new("$skiptoken", (from + size).ToString())));
        return Results.Text(page.ToJsonString(), "application/json");
    }
}
