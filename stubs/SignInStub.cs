/*
 * STAND-IN for the outside sign-in service (not the real one): issues a signed token carrying the
 * claims the API reads (name, userId, roleId), with the issuer, audience and key from appsettings.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Stubs;

public sealed record SignInRequest(string Name, string UserId, int RoleId);

public static class SignInStub
{
    public static string Issue(IConfiguration cfg, SignInRequest req)
    {
        var jwt = cfg.GetSection("Jwt");
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!));
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = jwt["Issuer"],
            Audience = jwt["Audience"],
            Expires = DateTime.UtcNow.AddHours(8),
            Subject = new ClaimsIdentity(new[]
            {
                new Claim("name", req.Name),
                new Claim("userId", req.UserId),
                new Claim("roleId", req.RoleId.ToString()),
            }),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
        });
    }
}
