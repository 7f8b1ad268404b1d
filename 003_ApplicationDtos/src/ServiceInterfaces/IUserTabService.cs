/*
 * Serves the tabs of a user profile: the user's system, managers, application ownership (by role),
 * attributes, tracker entries and comments, and adding a comment.
 */
// Serves the tabs of a user profile: system, managers, app ownership, attributes, tracker and comments.
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IUserTabService
{
    Task<UserSystemDto> GetSystemAsync(string userId, string authUser, CancellationToken ct = default);
    Task<UserManagerListDto> GetManagersAsync(string userId, CancellationToken ct = default);
    Task<UserAppOwnershipDto> GetAppOwnershipAsync(string userId, int roleId, CancellationToken ct = default);
    Task<UserAttributesDto?> GetAttributesAsync(string userId, CancellationToken ct = default);
    Task<UserTrackerDto> GetTrackerAsync(string userId, CancellationToken ct = default);
    Task<UserCommentsDto> GetCommentsAsync(string userId, CancellationToken ct = default);
    Task AddCommentAsync(string userId, string authUser, string comment, CancellationToken ct = default);
}
