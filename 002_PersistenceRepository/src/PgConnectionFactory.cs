/*
 * Hands every repository a new pooled PostgreSQL connection built from the "Default" connection
 * string. The caller opens and disposes it.
 */
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Persistence.Repository;

public sealed class PgConnectionFactory
{
    private readonly string _connectionString;

    public PgConnectionFactory(IConfiguration cfg) =>
        _connectionString = cfg.GetConnectionString("Default")
            ?? throw new InvalidOperationException("ConnectionStrings:Default is not set.");

    public NpgsqlConnection Create() => new(_connectionString);
}
