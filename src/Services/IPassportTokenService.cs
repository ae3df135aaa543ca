/*
 * Declares reads on one token string: its principal, a nullable expiry, an expired flag, a single
 * claim, its roles and its tenant id.
 */
using System.Security.Claims;

namespace MelnoLia.Auth.Services;

public interface IPassportTokenService
{
    ClaimsPrincipal ParseToken(string token);
    DateTime? GetExpiry(string token);
    bool IsExpired(string token);
    string? GetClaim(string token, string claimType);
    List<string> GetRoles(string token);
    string? GetTenantId(string token);
}
