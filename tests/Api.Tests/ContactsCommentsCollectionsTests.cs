/*
 * Tests the contacts, comments, currency and collection-editor routes and the collection class
 * list, with api.As choosing the caller's role. Seed truncates with RESTART IDENTITY, so ids start
 * at 1 in every test: app group 1, classes 1 to 3 and collections 1 to 3. Refusals come back as a
 * body with an "errors" array, checked by its first message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Authorization;
using Dapper;
using Xunit;

namespace Api.Tests;

[Collection("api")]
public sealed class ContactsCommentsCollectionsTests(ApiFactory api)
{
    /// <summary>
    /// u2 has an empty email, which the contact rules refuse. Class 2's leading underscore keeps it
    /// out of the editor lists. Collections 1 and 3 are owned by u1, collection 2 by u9. Only EUR
    /// has the flag set to true.
    /// </summary>
    private async Task Seed()
    {
        await using var db = api.Db();
        await db.ExecuteAsync("""
TRUNCATE users, appgroup, a_collectionclass, a_collection, contacts, comments, currency RESTART IDENTITY CASCADE;
INSERT INTO users VALUES ('u1', 'Ann', 'ann@x.test'), ('u2', 'Bob', '');
INSERT INTO appgroup (name) VALUES ('Finance apps');
INSERT INTO a_collectionclass (name, defaultcollectiontype) VALUES ('Models', 'Device'), ('_Hidden', 'Device'), ('Teams', 'User');
INSERT INTO a_collection (collectionclassid, name, owner) VALUES (1, 'Obsolete', 'u1'), (1, 'Current', 'u9'), (3, 'Sales', 'u1');
INSERT INTO currency VALUES ('USD', '$', 1, false), ('EUR', '€', 0.9, true);
""");
    }

    [Fact]
    public async Task Contacts_need_a_token_and_are_added_listed_and_removed()
    {
        await Seed();
        // A client without a bearer token gets 401 before any role check.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync("/contacts?ref=AppGroup&id=1")).StatusCode);
        var client = api.As(Roles.Editor);
        // Before any contact exists, the answer already carries the name of app group 1 and an
        // empty list.
        var empty = await client.GetFromJsonAsync<JsonElement>("/contacts?ref=AppGroup&id=1");
        Assert.Equal("Finance apps", empty.GetProperty("itemName").GetString());
        Assert.Equal(0, empty.GetProperty("contacts").GetArrayLength());

        // The contact type is sent in lower case and comes back as "Owner", so it is matched
        // regardless of case.
        var added = await client.PostAsJsonAsync("/contacts", new { itemType = "AppGroup", itemId = "1", contactType = "owner", userId = "u1" });
        var list = await added.Content.ReadFromJsonAsync<JsonElement>();
        var contact = list.GetProperty("contacts")[0];
        Assert.Equal(("Owner", "Ann"), (contact.GetProperty("contactType").GetString(), contact.GetProperty("name").GetString()));

        // A delete must repeat ref and id, and it answers with the record's updated list.
        var removed = await client.DeleteAsync($"/contacts/{contact.GetProperty("contactId").GetInt32()}?ref=AppGroup&id=1");
        Assert.Equal(0, (await removed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("contacts").GetArrayLength());
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Viewer).GetAsync("/contacts?ref=AppGroup&id=1")).StatusCode);
        // A blank ref still answers a body with errors. The empty item type leaves two spaces in
        // the message.
        var blank = await (await client.GetAsync("/contacts?ref=&id=1")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Contacts cannot be added to a  record here.", blank.GetProperty("errors")[0].GetString());
    }

    /// <summary>
    /// Each row is one refusal: a record type contacts cannot be added to, a missing app group, an
    /// unknown contact type, a blank user id, an unknown user, and u2, who has no email.
    /// </summary>
    [Theory]
    [InlineData("Application", "1", "Owner", "u1", "Contacts cannot be added to a Application record here.")]
    [InlineData("AppGroup", "7", "Owner", "u1", "There is no app group 7.")]
    [InlineData("AppGroup", "1", "Sponsor", "u1", "Choose one of: Owner, Contact.")]
    [InlineData("AppGroup", "1", "Owner", " ", "Choose a person from the search.")]
    [InlineData("AppGroup", "1", "Owner", "u3", "There is no user u3 in ClearVisibility.")]
    [InlineData("AppGroup", "1", "Owner", "u2", "Bob (u2) has no email address in ClearVisibility, so they cannot be sent tasks. Add one to their user record first.")]
    public async Task A_contact_the_service_refuses_answers_400_with_its_error(string type, string id, string contactType, string user, string error)
    {
        await Seed();
        var answer = await api.As(Roles.Editor).PostAsJsonAsync("/contacts", new { itemType = type, itemId = id, contactType, userId = user });
        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.Equal(error, (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errors")[0].GetString());
    }

    [Fact]
    public async Task Removing_a_contact_of_another_record_is_refused_and_a_single_type_is_replaced()
    {
        await Seed();
        var client = api.As(Roles.Admin);
        await client.PostAsJsonAsync("/contacts", new { itemType = "AppGroup", itemId = "1", contactType = "Owner", userId = "u1" });
        // u2 needs an email first, otherwise adding it would be refused like the last theory row.
        await api.Db().ExecuteAsync("UPDATE users SET email = 'bob@x.test' WHERE userid = 'u2'");
        var list = await (await client.PostAsJsonAsync("/contacts", new { itemType = "AppGroup", itemId = "1", contactType = "Owner", userId = "u2" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        // Adding a second Owner leaves a single contact, u2, so an existing contact of that type
        // is replaced.
        Assert.Equal("u2", Assert.Single(list.GetProperty("contacts").EnumerateArray()).GetProperty("userId").GetString());
        // The ref and id name collection 1, not the app group the contacts were added to, so the
        // delete is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync("/contacts/2?ref=A_Collection&id=1")).StatusCode);
    }

    [Fact]
    public async Task Comments_are_added_and_read_back_by_table_and_role()
    {
        await Seed();
        var added = await api.As(Roles.Editor).PostAsJsonAsync("/comments", new { table = "AppGroup", recordId = "1", comment = " Needs review " });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        var thread = await api.As(Roles.Viewer).GetFromJsonAsync<JsonElement>("/comments?table=AppGroup&recordId=1");
        // The comment is trimmed, and createdBy is the token's name claim, api.As's default name,
        // not its user id.
        Assert.Equal(("Needs review", "ann"), (thread[0].GetProperty("comment").GetString(), thread[0].GetProperty("createdBy").GetString()));

        // An unknown table is 403 even for an admin. Viewers may read comments but not post them.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Admin).GetAsync("/comments?table=Secrets&recordId=1")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Viewer).PostAsJsonAsync("/comments", new { table = "AppGroup", recordId = "1", comment = "x" })).StatusCode);
        // A comment of only whitespace is 400; a record id that does not exist is 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.As().PostAsJsonAsync("/comments", new { table = "AppGroup", recordId = "1", comment = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.As().PostAsJsonAsync("/comments", new { table = "AppGroup", recordId = "9", comment = "x" })).StatusCode);
    }

    [Fact]
    public async Task Currency_is_the_stored_display_currency_and_end_users_may_read_it()
    {
        await Seed();
        var currency = await api.As(Roles.EndUser).GetFromJsonAsync<JsonElement>("/currency");
        // The row with the flag set is returned, with its stored rate of 0.9, and the EndUser role
        // may read it.
        Assert.Equal(("EUR", 0.9m), (currency.GetProperty("code").GetString(), currency.GetProperty("rate").GetDecimal()));
    }

    [Fact]
    public async Task Collection_editor_lists_types_classes_and_the_callers_collections()
    {
        await Seed();
        var viewer = api.As(Roles.Viewer, userId: "u1");
        Assert.Equal(["Device", "User"], (await viewer.GetFromJsonAsync<string[]>("/collection-editor/types"))!);
        // The type is matched regardless of case, and class 2 is hidden by its leading underscore,
        // so only class 1 remains.
        var classes = await viewer.GetFromJsonAsync<JsonElement>("/collection-editor/classes?type=device");
        Assert.Equal("Models", Assert.Single(classes.EnumerateArray()).GetProperty("name").GetString());
        // For a viewer, only collections owned by the caller are listed: collection 2 belongs to
        // u9.
        var mine = await viewer.GetFromJsonAsync<JsonElement>("/collection-editor?type=Device&classId=1");
        Assert.Equal("Obsolete", Assert.Single(mine.EnumerateArray()).GetProperty("name").GetString());
        // An editor gets both device collections whoever owns them, and no class filter is given.
        Assert.Equal(2, (await api.As(Roles.Editor).GetFromJsonAsync<JsonElement>("/collection-editor?type=Device")).GetArrayLength());
        // An empty type is 400 for the collection list but only an empty array for the class list.
        Assert.Equal(HttpStatusCode.BadRequest, (await viewer.GetAsync("/collection-editor?type=")).StatusCode);
        Assert.Equal(0, (await viewer.GetFromJsonAsync<JsonElement>("/collection-editor/classes?type=")).GetArrayLength());
    }

    [Fact]
    public async Task Collection_class_list_is_for_admins()
    {
        await Seed();
        // Admins get all 3 classes, the hidden one included.
        Assert.Equal(3, (await api.As(Roles.Admin).GetFromJsonAsync<JsonElement>("/ACollectionClass/list")).GetArrayLength());
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Roles.Editor).GetAsync("/ACollectionClass/list")).StatusCode);
    }
}
