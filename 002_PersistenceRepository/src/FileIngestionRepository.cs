/*
 * File ingestion storage in PostgreSQL: posts an alert row (a_alert) to a user, or to everyone
 * when the user is null.
 */
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

public sealed class FileIngestionRepository(PgConnectionFactory pg) : IFileIngestionRepository
{
    public async Task PostAlertAsync(string? userId, string title, string message, CancellationToken ct = default)
    {
        await using var conn = pg.Create();
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO a_alert (userid, title, message) VALUES (@userId, @title, @message)",
            new { userId, title, message }, cancellationToken: ct));
    }
}
