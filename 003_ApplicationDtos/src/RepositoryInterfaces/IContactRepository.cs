/*
 * Storage of the contacts on items: an item's name, a user lookup, adding a contact (replacing the
 * existing one when asked), deleting one, and listing an item's contacts.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IContactRepository
{
    Task<string?> GetItemNameAsync(string itemType, string itemId, CancellationToken ct = default);
    Task<ContactUserDto?> GetUserAsync(string userId, CancellationToken ct = default);
    Task AddAsync(string itemType, string itemId, string contactType, string userId, bool replace, CancellationToken ct = default);
    Task<ContactDto?> DeleteAsync(int contactId, string itemType, string itemId, CancellationToken ct = default);
    Task<List<ContactDto>> ListAsync(string itemType, string itemId, CancellationToken ct = default);
}
