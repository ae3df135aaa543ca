using MelnoLia.Auth.Models;
using System.Security.Claims;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Interface for token validation and processing
/// </summary>
public interface ITokenService
{
    /// <summary>
    /// Validates a JWT token and returns claims principal
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>Claims principal or null if invalid</returns>
    Task<ClaimsPrincipal?> ValidateTokenAsync(string token);

    /// <summary>
    /// Extracts user information from a JWT token
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>SilverUser or null</returns>
    Task<SilverUser?> GetUserFromTokenAsync(string token);

    /// <summary>
    /// Checks if a token is expired
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <param name="bufferMinutes">Buffer time in minutes</param>
    /// <returns>True if expired or will expire within buffer time</returns>
    bool IsTokenExpired(string token, int bufferMinutes = 5);

    /// <summary>
    /// Gets token expiration time
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>Expiration time or null</returns>
    DateTime? GetTokenExpiration(string token);

    /// <summary>
    /// Extracts claims from a JWT token without validation
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>List of claims</returns>
    List<Claim> GetTokenClaims(string token);
}
