/*
 * Reads claims and expiry straight from a JWT's payload. Every method turns unreadable input into
 * a fallback: null, an empty list or, for IsExpired, true.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Decodes and inspects JWT access tokens without validating signatures.
/// Passport handles validation server-side; this is for reading claims client-side.
/// </summary>
public class PassportTokenService : IPassportTokenService
{
    private readonly JwtSecurityTokenHandler _handler = new();

    public ClaimsPrincipal? ParseToken(string token)
    {
        try
        {
            if (!_handler.CanReadToken(token)) return null;

            var jwt = _handler.ReadJwtToken(token);
            // A non-empty authentication type makes the identity report IsAuthenticated as true.
            var identity = new ClaimsIdentity(jwt.Claims, "Passport");
            return new ClaimsPrincipal(identity);
        }
        catch { return null; }
    }

    public DateTime? GetExpiry(string token)
    {
        try
        {
            var jwt = _handler.ReadJwtToken(token);
            // ValidTo is DateTime.MinValue when the token carries no exp claim, which is reported
            // here as no expiry.
            return jwt.ValidTo == DateTime.MinValue
                ? null
                : jwt.ValidTo.ToUniversalTime();
        }
        catch { return null; }
    }

    public bool IsExpired(string token)
    {
        var expiry = GetExpiry(token);
        // No expiry, whether from a missing claim or an unreadable token, counts as expired.
        return expiry is null || expiry.Value <= DateTime.UtcNow;
    }

    public string? GetClaim(string token, string claimType)
    {
        try
        {
            var jwt = _handler.ReadJwtToken(token);
            return jwt.Claims.FirstOrDefault(c => c.Type == claimType)?.Value;
        }
        catch { return null; }
    }

    public List<string> GetRoles(string token)
    {
        try
        {
            var jwt = _handler.ReadJwtToken(token);
            // Roles may appear under the long ClaimTypes.Role URI or a plain "roles" claim. Both
            // are collected and duplicates removed, so "admin" under each yields one entry.
            return jwt.Claims
                      .Where(c => c.Type == ClaimTypes.Role || c.Type == "roles")
                      .Select(c => c.Value)
                      .Distinct()
                      .ToList();
        }
        catch { return new List<string>(); }
    }

    public string? GetTenantId(string token) => GetClaim(token, "tenant");
}
