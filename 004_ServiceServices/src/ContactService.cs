/*
 * Lists, adds and removes contacts on an item. Each method first maps the incoming reference to an
 * item type through ContactRules and looks up the item's name to confirm that the item exists. It
 * then calls the repository and returns the item's contact list read again afterwards. Rejections
 * come back as ServiceResult failures with messages for the user, not as exceptions. Adding also
 * checks the contact type against those allowed for the item, requires a known user with an email
 * address, and replaces the existing contact when the type allows only one. Each add and removal
 * is logged with the acting user.
 */
using Application.Contacts;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

public sealed class ContactService : IContactService
{
    private readonly IContactRepository _repo;
    private readonly ILogger<ContactService> _log;

    public ContactService(IContactRepository repo, ILogger<ContactService> log)
    {
        _repo = repo;
        _log = log;
    }

    public async Task<ServiceResult<ContactListDto>> ListAsync(string reference, string itemId, CancellationToken ct = default)
    {
        // ItemType yields null for references it does not support; the pattern binds the non-null
        // value to type.
        if (ContactRules.ItemType(reference) is not { } type)
            return ServiceResult<ContactListDto>.Fail($"Contacts cannot be added to a {reference} record here.");
        // A null name means the item does not exist; the name is reused in the log and in the
        // returned list.
        var name = await _repo.GetItemNameAsync(type, itemId, ct);
        if (name is null) return ServiceResult<ContactListDto>.Fail($"There is no {Label(type)} {itemId}.");

        return ServiceResult<ContactListDto>.Success(await Build(type, itemId, name, ct));
    }

    public async Task<ServiceResult<ContactListDto>> AddAsync(AddContactRequest req, string actor, CancellationToken ct = default)
    {
        if (ContactRules.ItemType(req.ItemType) is not { } type)
            return ServiceResult<ContactListDto>.Fail($"Contacts cannot be added to a {req.ItemType} record here.");

        var name = await _repo.GetItemNameAsync(type, req.ItemId, ct);
        if (name is null) return ServiceResult<ContactListDto>.Fail($"There is no {Label(type)} {req.ItemId}.");

        // A null result means the requested contact type is not allowed for this item type, and
        // the message lists the types TypesFor allows.
        if (ContactRules.ContactType(type, req.ContactType) is not { } contactType)
            return ServiceResult<ContactListDto>.Fail("Choose one of: " + string.Join(", ", ContactRules.TypesFor(type)) + ".");

        if (string.IsNullOrWhiteSpace(req.UserId))
            return ServiceResult<ContactListDto>.Fail("Choose a person from the search.");
        // The lookup uses the trimmed id, while the error message shows the id exactly as it was
        // sent.
        var user = await _repo.GetUserAsync(req.UserId.Trim(), ct);
        if (user is null) return ServiceResult<ContactListDto>.Fail($"There is no user {req.UserId} in ClearVisibility.");
        // Task notifications go to the user's email address and to nobody else,
        // so one without an address cannot be a contact — it would never be sent anything.
        if (user.Email.Length == 0)
            return ServiceResult<ContactListDto>.Fail($"{Display(user)} has no email address in ClearVisibility, so they cannot be sent tasks. Add one to their user record first.");

        // For contact types that allow only one contact, the repository is told to replace the
        // current contact instead of adding another.
        var replace = ContactRules.IsSingle(contactType);
        // Stores the id returned by the user lookup, not the raw id from the request.
        await _repo.AddAsync(type, req.ItemId, contactType, user.UserId, replace, ct);

        _log.LogInformation("Contact added: {User} as {Type} on {ItemType} {ItemId} ({Name}) by {Actor}{Replace}.",
            user.UserId, contactType, type, req.ItemId, name, actor,
            replace ? ", replacing the previous one" : "");

        // The list is read again after the write, so it shows the new contact and drops any
        // contact it replaced.
        return ServiceResult<ContactListDto>.Success(await Build(type, req.ItemId, name, ct));
    }

    public async Task<ServiceResult<ContactListDto>> RemoveAsync(string reference, string itemId, int contactId, string actor, CancellationToken ct = default)
    {
        if (ContactRules.ItemType(reference) is not { } type)
            return ServiceResult<ContactListDto>.Fail($"Contacts cannot be changed on a {reference} record here.");
        var name = await _repo.GetItemNameAsync(type, itemId, ct);
        if (name is null) return ServiceResult<ContactListDto>.Fail($"There is no {Label(type)} {itemId}.");

        // The delete is matched on the contact id together with the item type and id, so an id
        // that belongs to another record yields null, as does one already removed.
        var removed = await _repo.DeleteAsync(contactId, type, itemId, ct);
        if (removed is null)
            return ServiceResult<ContactListDto>.Fail("That contact is not on this record any more. The list has been refreshed.");

        _log.LogInformation("Contact removed: {User} ({Type}) from {ItemType} {ItemId} ({Name}) by {Actor}.",
            removed.UserId.Length > 0 ? removed.UserId : removed.Name, removed.ContactType, type, itemId, name, actor);

        return ServiceResult<ContactListDto>.Success(await Build(type, itemId, name, ct));
    }

    /// <summary>
    /// SingleTypes is the part of Types that IsSingle accepts, so the caller can tell which types
    /// take only one contact.
    /// </summary>
    private async Task<ContactListDto> Build(string itemType, string itemId, string name, CancellationToken ct)
        => new()
        {
            ItemType = itemType,
            ItemId = itemId,
            ItemName = name,
            Types = ContactRules.TypesFor(itemType),
            SingleTypes = ContactRules.TypesFor(itemType).Where(ContactRules.IsSingle).ToList(),
            Contacts = await _repo.ListAsync(itemType, itemId, ct)
        };

    /// <summary>
    /// Turns item types into the wording used in "There is no …" messages; an unrecognised type
    /// reads as "record".
    /// </summary>
    private static string Label(string itemType) => itemType switch
    {
        "AppGroup" => "app group",
        "A_CollectionClass" => "class",
        "A_Collection" => "collection",
        _ => "record"
    };

    /// <summary>
    /// A user with a user name shows as the name followed by the id in brackets; with an empty user
    /// name only the id is shown.
    /// </summary>
    private static string Display(ContactUserDto u)
        => u.UserName.Length > 0 ? $"{u.UserName} ({u.UserId})" : u.UserId;
}
