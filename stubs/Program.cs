/*
 * STAND-IN host for the outside services the API calls (not the real services); see README "Stubs".
 * POST /signin/token {"name","userId","roleId"} answers {"token"}; ConnectorStub serves the
 * connector's outside services.
 */
namespace Stubs;

public static class StubHost
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        app.MapPost("/signin/token", (SignInRequest req, IConfiguration cfg) =>
            Results.Ok(new { token = SignInStub.Issue(cfg, req) }));
        ConnectorStub.Map(app);

        return app;
    }
}
