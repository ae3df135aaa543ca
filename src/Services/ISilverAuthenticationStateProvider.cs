using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Interface for authentication state provider
/// </summary>
public interface ISilverAuthenticationStateProvider
{
    /// <summary>
    /// Sets the authentication state
    /// </summary>
    /// <param name="user">Authenticated user</param>
    /// <param name="accessToken">Access token</param>
    /// <param name="refreshToken">Refresh token</param>
    /// <param name="expiration">Token expiration</param>
    /// <returns>Task</returns>
    Task SetAuthenticationStateAsync(SilverUser user, string accessToken, string refreshToken, DateTime expiration);

    /// <summary>
    /// Clears the authentication state
    /// </summary>
    /// <returns>Task</returns>
    Task ClearAuthenticationStateAsync();

    /// <summary>
    /// Gets the current access token
    /// </summary>
    /// <returns>Access token or null if not authenticated</returns>
    Task<string?> GetAccessTokenAsync();

    /// <summary>
    /// Gets the current refresh token
    /// </summary>
    /// <returns>Refresh token or null if not available</returns>
    Task<string?> GetRefreshTokenAsync();

    /// <summary>
    /// Checks if the current access token is expired
    /// </summary>
    /// <returns>True if token is expired</returns>
    Task<bool> IsTokenExpiredAsync();

    /// <summary>
    /// Refreshes the access token using the refresh token
    /// </summary>
    /// <returns>True if refresh was successful</returns>
    Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the authentication cookie value
    /// </summary>
    /// <returns>Cookie header value</returns>
    Task<string?> GetAuthCookieAsync();
}
