/*
 * File ingestion storage: the alerts posted to a user when an import finishes.
 */
namespace Application.RepositoryInterfaces;

public interface IFileIngestionRepository
{
    Task PostAlertAsync(string? userId, string title, string message, CancellationToken ct = default);
}
