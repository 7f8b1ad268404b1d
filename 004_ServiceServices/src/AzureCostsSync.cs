/*
 * Queries Cost Management for one subscription's actual cost over the last 30 days, summed per
 * resource, and turns each positional result row into a named JSON object for the base class to
 * stage as azureCosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class AzureCostsSync : AzureArmPerSubscriptionSync
{
    public AzureCostsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureCosts";

    protected override async Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string sub, string accessToken, CancellationToken ct)
    {
        // Both ends of the window are UTC calendar days in yyyy-MM-dd form, 30 days apart.
        var from = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd");
        var to = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Granularity None gives one total per group instead of one row per day, and grouping by
        // ResourceId and then ResourceType fixes the column order that the parsing below relies
        // on.
        var body = $@"{{ ""type"": ""ActualCost"", ""timeframe"": ""Custom"",
  ""timePeriod"": {{ ""from"": ""{from}"", ""to"": ""{to}"" }},
  ""dataset"": {{ ""granularity"": ""None"",
    ""aggregation"": {{ ""totalCost"": {{ ""name"": ""Cost"", ""function"": ""Sum"" }} }},
    ""grouping"": [ {{ ""type"": ""Dimension"", ""name"": ""ResourceId"" }},
                  {{ ""type"": ""Dimension"", ""name"": ""ResourceType"" }} ] }} }}";
        var result = await Graph.PostObjectAsync(
            $"https://management.azure.com/subscriptions/{sub}/providers/Microsoft.CostManagement/query?api-version=2023-03-01",
            body, accessToken, ct);
        var list = new List<JsonNode>();
        // A missing response, a response without properties.rows, or rows that is not an array
        // each yield an empty list rather than an error.
        if (result.HasValue &&
            result.Value.TryGetProperty("properties", out var props) &&
            props.TryGetProperty("rows", out var rows) &&
            rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                // Cost Management rows are positional (values follow the column
                // order): [Cost, ResourceId, ResourceType].
                if (row.ValueKind != JsonValueKind.Array) continue;
                var vals = row.EnumerateArray().ToList();
                // A row of [12.5, id, type] becomes cost 12.5, kept as its raw JSON number, plus
                // resourceId and resourceType; a shorter row gets null for each missing column.
                var o = new JsonObject
                {
                    ["cost"] = vals.Count > 0 ? JsonNode.Parse(vals[0].GetRawText()) : null,
                    ["resourceId"] = vals.Count > 1 ? vals[1].GetString() : null,
                    ["resourceType"] = vals.Count > 2 ? vals[2].GetString() : null,
                };
                list.Add(o);
            }
        }
        return list;
    }
}
