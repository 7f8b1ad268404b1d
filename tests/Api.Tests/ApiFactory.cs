using System.Net.Http.Headers;
using API.Authorization;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Stubs;
using Xunit;

namespace Api.Tests;

/// <summary>
/// The API as Program.cs builds it, over the test database (TEST_DB or backend_test), whose
/// schema is dropped and rebuilt from 002_PersistenceRepository/schema/*.sql once per run.
/// </summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("TEST_DB")
        ?? "Host=localhost;Port=5432;Database=backend_test;Username=backend;Password=backend";

    public ApiFactory()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "002_PersistenceRepository"))) root = Path.GetDirectoryName(root)!;
        using var conn = new NpgsqlConnection(ConnectionString);
        conn.Execute("DROP SCHEMA public CASCADE; CREATE SCHEMA public;");
        foreach (var file in Directory.GetFiles(Path.Combine(root, "002_PersistenceRepository", "schema"), "*.sql").Order())
            conn.Execute(File.ReadAllText(file));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:Default", ConnectionString);

    /// <summary>A scope over the services as Program.cs registers them; dispose it.</summary>
    public IServiceScope Scope() => Services.CreateScope();

    public NpgsqlConnection Db() => new(ConnectionString);

    /// <summary>A client carrying a token from the sign-in stand-in.</summary>
    public HttpClient As(int roleId = Roles.Admin, string name = "ann", string userId = "u1")
    {
        var client = CreateClient();
        var token = SignInStub.Issue(Services.GetRequiredService<IConfiguration>(), new SignInRequest(name, userId, roleId));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiFactory>
{
}
