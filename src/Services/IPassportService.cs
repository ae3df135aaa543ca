/*
 * Declares a code-exchange sign-in flow. It builds authorization or link URLs, trades a code,
 * state and optional verifier for stored tokens, refreshes them, logs out and reads the current
 * user.
 */
using System.Security.Claims;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

public interface IPassportService
{
    Task<string> BuildAuthorizationUrlAsync(PassportOptions options);
    Task<string> BuildLinkAuthorizationUrlAsync(PassportOptions options);
    Task<StoredTokens> ExchangeCodeAsync(string code, string state, string? codeVerifier, PassportOptions options);
    Task<StoredTokens> RefreshTokenAsync(string refreshToken, PassportOptions options);
    Task<string?> GetValidAccessTokenAsync();
    Task LogoutAsync(PassportOptions options);
    Task<ClaimsPrincipal?> GetCurrentUserAsync();
}
