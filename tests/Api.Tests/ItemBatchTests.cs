// Item batches and application batches through the services, over seeded assets and apps.
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Api.Tests;

[Collection("api")]
public sealed class ItemBatchTests(ApiFactory api)
{
    /// <summary>
    /// Resets the tables and seeds three assets (a1 live, a2 and a3 old) and two applications, with
    /// a1 already holding p1. It adds class 1 Models for Asset, class 2 Teams for User, and two
    /// collections in class 1 owned by u1 and u9.
    /// </summary>
    private async Task Seed()
    {
        await using var db = api.Db();
        await db.ExecuteAsync("""
TRUNCATE asset, application, asset_application, item_batch, item_batch_app, a_collectionclass, a_collection RESTART IDENTITY CASCADE;
INSERT INTO asset (assetid, name, status) VALUES ('a1', 'PC1', 'live'), ('a2', 'PC2', 'old'), ('a3', 'PC3', 'old');
INSERT INTO application (applicationid, name, version, manufacturer) VALUES ('p1', 'Word', '16', 'MS'), ('p2', 'Excel', '16', 'MS');
INSERT INTO asset_application VALUES ('a1', 'p1');
INSERT INTO a_collectionclass (name, defaultcollectiontype) VALUES ('Models', 'Asset'), ('Teams', 'User');
INSERT INTO a_collection (collectionclassid, name, owner) VALUES (1, 'Laptops', 'u1'), (1, 'Desktops', 'u9');
""");
    }

    [Fact]
    public async Task Schema_prepare_and_execute_set_a_column_on_the_items()
    {
        await Seed();
        using var scope = api.Scope();
        var svc = scope.ServiceProvider.GetRequiredService<IItemBatchService>();
        // The asset schema must report assetid as its key and list status as a text column.
        var schema = await svc.GetSchemaAsync("asset", true);
        Assert.Equal("assetid", schema.KeyColumn);
        Assert.Contains(schema.Columns, c => c.Name == "status" && c.DataType == "text");

        // Worked example: of a1, a2 and zz only two exist, so ItemCount is 2; a1 is already live,
        // so only a2 changes and ChangeCount is 1.
        var prep = await svc.PrepareAsync(new ItemBatchPrepareRequest { TableRef = "asset", Column = "status", Value = "live", ItemIds = ["a1", "a2", "zz"] }, "u1");
        Assert.Equal((2, 1), (prep.ItemCount, prep.ChangeCount));
        // Executing the prepared batch with the third argument false changes only a2 and returns
        // no Sql.
        var done = await svc.ExecuteAsync(new ItemBatchExecuteRequest { BatchId = prep.BatchId!.Value }, "u1", false);
        Assert.Equal(["a2"], done.ChangedIds);
        Assert.Null(done.Sql);
        await using var db = api.Db();
        // Reads the column straight from the table to confirm the change was written, not just
        // reported.
        Assert.Equal("live", await db.ExecuteScalarAsync<string>("SELECT status FROM asset WHERE assetid = 'a2'"));
        // Executing the same batch a second time answers with an Error.
        Assert.NotNull((await svc.ExecuteAsync(new ItemBatchExecuteRequest { BatchId = prep.BatchId.Value }, "u1", true)).Error);
    }

    [Fact]
    public async Task Prepare_answers_an_error_for_an_unknown_table_or_no_items()
    {
        await Seed();
        using var scope = api.Scope();
        var svc = scope.ServiceProvider.GetRequiredService<IItemBatchService>();
        // A table name carrying SQL text is rejected as an unknown table, with the name echoed in
        // the message and no BatchId.
        var bad = await svc.PrepareAsync(new ItemBatchPrepareRequest { TableRef = "asset\"; DROP TABLE asset; --", Column = "status", ItemIds = ["a1"] }, "u1");
        Assert.Equal((null, "Unknown table asset\"; DROP TABLE asset; --."), (bad.BatchId, bad.Error));
        // An empty item list gives the error No items. rather than an empty batch.
        var none = await svc.PrepareAsync(new ItemBatchPrepareRequest { TableRef = "asset", Column = "status", ItemIds = [] }, "u1");
        Assert.Equal("No items.", none.Error);
    }

    [Fact]
    public async Task App_batch_is_prepared_then_assigns_the_app()
    {
        await Seed();
        using var scope = api.Scope();
        var svc = scope.ServiceProvider.GetRequiredService<IItemBatchAppsService>();
        // Candidates for a1 leave out p1, which a1 already has, so only p2 remains.
        Assert.Equal(["p2"], (await svc.GetCandidateAppsAsync("a1")).Select(a => a.ApplicationId));
        // a1 already holds p1, so of the two assets only a2 counts as new.
        var prep = await svc.PrepareAsync(new ItemBatchAppsPrepareRequest { ApplicationId = "p1", AssetIds = ["a1", "a2"] }, "u1");
        Assert.Equal((2, 1), (prep.AssetCount, prep.NewCount));
        // An application id that is not in the table yields an error message instead of a batch.
        Assert.Equal("There is no application p9.", (await svc.PrepareAsync(new ItemBatchAppsPrepareRequest { ApplicationId = "p9", AssetIds = ["a1"] }, "u1")).Error);
        await svc.ExecuteAsync(new ItemBatchAppsExecuteRequest { BatchId = prep.BatchId!.Value }, "u1");
        var details = await svc.GetAppDetailsAsync("p1");
        // After execution p1 is on both a1 and a2, so its details report two assets.
        Assert.Equal(("Word", 2), (details.Name, details.AssetCount));
    }

    [Fact]
    public async Task Collection_classes_and_collections_for_an_item_type()
    {
        await Seed();
        using var scope = api.Scope();
        var svc = scope.ServiceProvider.GetRequiredService<IItemBatchAppsService>();
        // Only classes whose default collection type is Asset are listed, which leaves Models out
        // of the two seeded.
        Assert.Equal(["Models"], (await svc.GetCollectionClassesAsync("Asset")).Select(c => c.Name));
        var cols = await svc.GetCollectionsAsync("Asset", 1, "u1");
        // Collections come back sorted by name, and IsMine is true only for the one owned by the
        // requesting user u1.
        Assert.Equal([("Desktops", false), ("Laptops", true)], cols.Select(c => (c.Name, c.IsMine)));
        // Class 1 is an Asset class, so asking for User collections in it returns nothing.
        Assert.Empty(await svc.GetCollectionsAsync("User", 1, "u1"));
    }
}
