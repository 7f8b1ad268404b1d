using Application.Contacts;
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IContactService
{
    Task<ServiceResult<ContactListDto>> ListAsync(string reference, string itemId, CancellationToken ct = default);
    Task<ServiceResult<ContactListDto>> AddAsync(AddContactRequest req, string actor, CancellationToken ct = default);
    Task<ServiceResult<ContactListDto>> RemoveAsync(string reference, string itemId, int contactId, string actor, CancellationToken ct = default);
}
