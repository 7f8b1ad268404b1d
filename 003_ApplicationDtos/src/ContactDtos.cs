/*
 * Plain data shapes for the contacts on items (the list, one contact, a user found by the lookup
 * and the add request), for the comments on records (the add request and one comment), for the
 * display currency, and for the collection classes and collections the collection editor lists.
 */
namespace Application.Dtos;

/// <summary>The contacts on one item, with the contact types it takes.</summary>
public sealed class ContactListDto
{
    public string ItemType { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public List<string> Types { get; set; } = new();
    public List<string> SingleTypes { get; set; } = new();
    public List<ContactDto> Contacts { get; set; } = new();
}

/// <summary>One contact on an item.</summary>
public sealed class ContactDto
{
    public int ContactId { get; set; }
    public string ContactType { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
}

/// <summary>A user as the contact lookup finds them.</summary>
public sealed class ContactUserDto
{
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class AddContactRequest
{
    public string ItemType { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ContactType { get; set; } = "";
    public string UserId { get; set; } = "";
}

public sealed class CommentAddRequest
{
    public string Table { get; set; } = "";
    public string RecordId { get; set; } = "";
    public string Comment { get; set; } = "";
}

/// <summary>One comment in a record's thread.</summary>
public sealed class CommentDto
{
    public int CommentId { get; set; }
    public string Comment { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>The display currency.</summary>
public sealed class CurrencyDto
{
    public string Code { get; set; } = "";
    public string Symbol { get; set; } = "";
    public decimal Rate { get; set; } = 1;
}

/// <summary>A collection class as the editor and the class list show it.</summary>
public sealed class CollectionClassDto
{
    public int CollectionClassId { get; set; }
    public string Name { get; set; } = "";
    public string DefaultCollectionType { get; set; } = "";
    public string? Description { get; set; }
}

/// <summary>A collection of one class as the editor lists it.</summary>
public sealed class CollectionDto
{
    public int CollectionId { get; set; }
    public int CollectionClassId { get; set; }
    public string Name { get; set; } = "";
    public string CRef { get; set; } = "";
    public string? Owner { get; set; }
}
