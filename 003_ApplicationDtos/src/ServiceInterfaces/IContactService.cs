/*
 * Lists, adds and removes the contacts on an item; each call answers with a ServiceResult carrying
 * the item's contact list or the errors to show.
 */
using Application.Contacts;
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IContactService
{
    Task<ServiceResult<ContactListDto>> ListAsync(string reference, string itemId, CancellationToken ct = default);
    Task<ServiceResult<ContactListDto>> AddAsync(AddContactRequest req, string actor, CancellationToken ct = default);
    Task<ServiceResult<ContactListDto>> RemoveAsync(string reference, string itemId, int contactId, string actor, CancellationToken ct = default);
}
