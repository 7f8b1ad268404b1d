/*
 * Forwards get, save, delete and duplicate of Brivelin objects, each by id or request, to
 * IBrivelinObjectRepository and returns its tasks unchanged; GetAsync may give null.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class BrivelinObjectService : IBrivelinObjectService
{
    private readonly IBrivelinObjectRepository _repo;

    public BrivelinObjectService(IBrivelinObjectRepository repo) => _repo = repo;

    public Task<BrivelinObjectDto?> GetAsync(int id, CancellationToken ct = default)
        => _repo.GetAsync(id, ct);

    public Task<int> SaveAsync(BrivelinObjectSaveRequest req, CancellationToken ct = default)
        => _repo.SaveAsync(req, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _repo.DeleteAsync(id, ct);

    public Task<int> DuplicateAsync(int id, CancellationToken ct = default)
        => _repo.DuplicateAsync(id, ct);
}
