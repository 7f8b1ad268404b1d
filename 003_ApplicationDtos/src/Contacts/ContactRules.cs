/*
 * Fixed rules for contacts: AppGroup, A_CollectionClass and A_Collection take contacts of the types
 * Owner and Contact, and Owner holds one person only. Item and contact type lookups ignore case and
 * answer with the spelling kept here, or null when the name is not allowed.
 */
namespace Application.Contacts;

/// <summary>
/// Which records take contacts, which contact types each takes, and which of those types hold one
/// person only.
/// </summary>
public static class ContactRules
{
    private static readonly Dictionary<string, List<string>> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AppGroup"] = new() { "Owner", "Contact" },
        ["A_CollectionClass"] = new() { "Owner", "Contact" },
        ["A_Collection"] = new() { "Owner", "Contact" },
    };

    /// <summary>The item type a reference names, or null when it takes no contacts.</summary>
    public static string? ItemType(string? reference)
        => reference is not null && Types.ContainsKey(reference) ? Types.Keys.First(k => k.Equals(reference, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>The contact type as the item type spells it, or null when that type is not allowed.</summary>
    public static string? ContactType(string itemType, string? contactType)
        => TypesFor(itemType).FirstOrDefault(t => t.Equals(contactType?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static List<string> TypesFor(string itemType) => Types.TryGetValue(itemType, out var t) ? t : new();

    public static bool IsSingle(string contactType) => contactType == "Owner";
}
