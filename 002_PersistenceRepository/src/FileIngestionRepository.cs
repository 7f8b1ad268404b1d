/*
 * The alerts an import posts to the user who started it, kept in a_alert.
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
