/*
 * The start: controllers, JWT bearer sign-in with the key from appsettings, the RequireAdmin and
 * RequireEditor policies, and every service and repository class registered under the
 * Application.* interfaces it implements.
 */
using System.Text;
using Api.Filters;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using GALLANIX.Core.Web.Connectors;
using API.Authorization;
using API.Extensions;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Persistence.Repository;
using Service.Services;

var builder = WebApplication.CreateBuilder(args);

// A blank or missing query value reaches the action, whose own handling answers it.
builder.Services.AddControllers(o =>
{
    o.Filters.Add<EndUserGateFilter>();
    o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
});
builder.Services.AddSingleton<PgConnectionFactory>();
builder.Services.AddHttpClient();

// The plain Graph lists first, so that the syncs reading users or intuneManagedDevices run later.
foreach (var (endpoint, url) in ConnectorRun.PlainEndpoints)
    builder.Services.AddScoped<IGraphEndpointSync>(sp => new GraphJsonEndpointSync(endpoint, url, "M365",
        sp.GetRequiredService<IM365GraphClient>(), sp.GetRequiredService<IM365StagingRepository>()));

foreach (var type in typeof(Program).Assembly.GetTypes()
             .Where(t => t.IsClass && !t.IsAbstract && !t.IsNested
                         && t.Namespace is "Service.Services" or "Persistence.Repository"
                         && t != typeof(GraphJsonEndpointSync) && t != typeof(ImportRunTracker)))
    foreach (var contract in type.GetInterfaces().Where(i => i.Namespace?.StartsWith("Application.") == true))
        builder.Services.AddScoped(contract, type);
// The import runs outlive their requests: one tracker for the whole app.
builder.Services.AddSingleton<IImportRunTracker, ImportRunTracker>();
builder.Services.AddScoped<ConnectorRun>();
builder.Services.AddHostedService<ConnectorRunHost>();

var jwt = builder.Configuration.GetSection("Jwt");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o =>
    {
        o.MapInboundClaims = false;
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = jwt["Issuer"],
            ValidAudience = jwt["Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!)),
            NameClaimType = ClaimsPrincipalExtensions.NameClaim,
        };
    });
builder.Services.AddAuthorization(o =>
{
    o.AddPolicy("RequireAdmin", p => p.RequireAssertion(c => c.User.GetRoleId() == Roles.Admin));
    o.AddPolicy("RequireEditor", p => p.RequireAssertion(c => c.User.GetRoleId() is Roles.Admin or Roles.Editor));
});

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program
{
}
