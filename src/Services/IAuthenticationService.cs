using Microsoft.AspNetCore.Components.Authorization;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service for authentication operations
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Gets current authentication state
    /// </summary>
    /// <returns>Authentication state</returns>
    Task<AuthenticationState> GetAuthenticationStateAsync();

    /// <summary>
    /// Authenticates user with username and password
    /// </summary>
    /// <param name="username">User name or email</param>
    /// <param name="password">Password</param>
    /// <param name="rememberMe">Remember me option</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Authentication result</returns>
    Task<AuthenticationResult> LoginAsync(string username, string password, bool rememberMe = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Authenticates user with YubiKey
    /// </summary>
    /// <param name="username">User name or email</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Authentication result</returns>
    Task<AuthenticationResult> LoginWithYubiKeyAsync(string username, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates anonymous session
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Authentication result</returns>
    Task<AuthenticationResult> CreateAnonymousSessionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers new user
    /// </summary>
    /// <param name="registerRequest">Registration request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Authentication result</returns>
    Task<AuthenticationResult> RegisterAsync(RegisterRequest registerRequest, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs out current user
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task LogoutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets current user information
    /// </summary>
    /// <returns>Current user or null</returns>
    Task<SilverUser?> GetCurrentUserAsync();

    /// <summary>
    /// Checks if current user has specified role
    /// </summary>
    /// <param name="role">Role name</param>
    /// <returns>True if user has role</returns>
    Task<bool> IsInRoleAsync(string role);

    /// <summary>
    /// Gets current user's roles
    /// </summary>
    /// <returns>List of user roles</returns>
    Task<List<string>> GetUserRolesAsync();

    /// <summary>
    /// Refreshes authentication state
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task RefreshAuthenticationStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Event triggered when authentication state changes
    /// </summary>
    event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;
}
