/*
 * Storage of an application's inventory records: its attributes, its distribution for a scope, its
 * dependencies with adding and removing a link, and its product information.
 */
// Reads and changes an application's inventory records (attributes, distribution, dependencies, product info).
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IApplicationRepository
{
    Task<ApplicationAttributesDto> GetAttributesAsync(string applicationId, CancellationToken ct = default);
    Task<ApplicationDistributionDto> GetDistributionAsync(string applicationId, string scope, CancellationToken ct = default);
    Task<ApplicationDependenciesDto> GetDependenciesAsync(string applicationId, CancellationToken ct = default);
    Task AddDependencyAsync(string applicationId, string otherApplicationId, string relationship, string authUser, CancellationToken ct = default);
    Task RemoveDependencyAsync(string parentApplicationId, string childApplicationId, CancellationToken ct = default);
    Task<ApplicationProductInfoDto> GetProductInfoAsync(string applicationId, CancellationToken ct = default);
}
