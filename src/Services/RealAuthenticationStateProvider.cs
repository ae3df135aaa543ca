/*
 * Keeps JWT access and refresh tokens, a serialized user and an expiry in browser storage through
 * JS interop, and rebuilds the Blazor authentication state from the stored access token on every
 * request. Reads try sessionStorage first and then localStorage. Writes go to localStorage and
 * remove the sessionStorage copy, and removals clear both stores. An expired access token triggers
 * a refresh through the auth API, which stores the new tokens through SetAuthenticationStateAsync
 * and raises both the framework event and a custom event carrying the user. A failed refresh or
 * failed validation clears storage and yields an anonymous principal, and the storage helpers
 * swallow interop errors.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Implementation of authentication state provider with JWT token storage in browser
/// </summary>
public class RealAuthenticationStateProvider : AuthenticationStateProvider, ISilverAuthenticationStateProvider
{
    private readonly IJSRuntime _jsRuntime;
    private readonly ITokenService _tokenService;
    private readonly IAuthApiService _authApiService;
    private readonly ILogger<RealAuthenticationStateProvider> _logger;

    // Storage keys
    private const string StorageKeyAccessToken = "melnolia_auth_access_token";
    private const string StorageKeyRefreshToken = "melnolia_auth_refresh_token";
    private const string StorageKeyUser = "melnolia_auth_user";
    private const string StorageKeyExpiration = "melnolia_auth_expiration";

    // Event for authentication state changes
    public event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    public RealAuthenticationStateProvider(
        IJSRuntime jsRuntime,
        ITokenService tokenService,
        IAuthApiService authApiService,
        ILogger<RealAuthenticationStateProvider> logger)
    {
        _jsRuntime = jsRuntime;
        _tokenService = tokenService;
        _authApiService = authApiService;
        _logger = logger;
    }

    /// <summary>
    /// An identity with no authentication type reports IsAuthenticated false; this one instance is
    /// returned for every anonymous case and also sent with clear notifications.
    /// </summary>
    private AuthenticationState _anonymousState = new(new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity()));
    
    /// <summary>
    /// Get the current authentication state
    /// </summary>
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Any exception ends in the catch, which returns the anonymous state instead of failing
        // the caller.
        try
        {
            var accessToken = await GetAccessTokenAsync();
            
            if (string.IsNullOrEmpty(accessToken))
            {
                _logger.LogDebug("No access token found in storage");
                return _anonymousState;
            }

            // Check if token is expired
            if (_tokenService.IsTokenExpired(accessToken, 5))
            {
                // The check passes 5 as its second argument, the same value IsTokenExpiredAsync
                // uses.
                _logger.LogDebug("Access token is expired, attempting refresh");
                
                // Try to refresh the token
                if (!await RefreshTokenAsync())
                {
                    _logger.LogWarning("Failed to refresh expired token");
                    // Clearing raises change notifications from inside this getter, so listeners
                    // may be notified while a state read is still running.
                    await ClearAuthenticationStateAsync();
                    return _anonymousState;
                }
                
                // Get the new token
                accessToken = await GetAccessTokenAsync();
                // Re-read because a successful refresh wrote a new token; since write errors are
                // swallowed, this read can still come back empty, which yields anonymous.
                if (string.IsNullOrEmpty(accessToken))
                {
                    return _anonymousState;
                }
            }

            // Validate the token and create principal
            var principal = await _tokenService.ValidateTokenAsync(accessToken);
            // A null principal is treated as an invalid token, so stored tokens are removed rather
            // than retried later.
            if (principal == null)
            {
                _logger.LogWarning("Token validation failed");
                await ClearAuthenticationStateAsync();
                return _anonymousState;
            }

            var authenticationState = new AuthenticationState(principal);
            _logger.LogDebug("Authentication state retrieved for user: {Username}", 
                principal.Identity?.Name ?? "Unknown");
            
            return authenticationState;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting authentication state");
            return _anonymousState;
        }
    }

    /// <summary>
    /// Set authentication state with tokens and user info
    /// </summary>
    public async Task SetAuthenticationStateAsync(SilverUser user, string accessToken, string refreshToken, DateTime expiration)
    {
        // The storage helpers swallow their own errors, so exceptions reaching the catch come from
        // serialization or token validation; unlike the other methods here, this one rethrows
        // after logging.
        try
        {
            _logger.LogInformation("Setting authentication state for user: {Username}", user.Username);

            // Store tokens and user info
            await SetStorageValueAsync(StorageKeyAccessToken, accessToken);
            await SetStorageValueAsync(StorageKeyRefreshToken, refreshToken);
            // "O" is the round-trip format, so the stored expiry keeps its full precision and
            // kind.
            await SetStorageValueAsync(StorageKeyUser, JsonSerializer.Serialize(user));
            await SetStorageValueAsync(StorageKeyExpiration, expiration.ToString("O"));

            // Create principal and notify state change
            var principal = await _tokenService.ValidateTokenAsync(accessToken);
            // If validation fails, the tokens stay written but no notification is raised.
            if (principal != null)
            {
                var authState = new AuthenticationState(principal);
                // Passes a completed task, so framework listeners get this principal without
                // re-reading storage; the custom event below also carries the SilverUser.
                NotifyAuthenticationStateChanged(Task.FromResult(authState));
                
                // Notify custom event
                AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs(authState) { User = user });
            }

            _logger.LogInformation("Authentication state set successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting authentication state");
            throw;
        }
    }

    /// <summary>
    /// Clear authentication state
    /// </summary>
    public async Task ClearAuthenticationStateAsync()
    {
        // Notifications are raised even if some removals failed silently, since the helpers catch
        // their own errors.
        try
        {
            _logger.LogInformation("Clearing authentication state");

            // Remove stored tokens and user info
            await RemoveStorageValueAsync(StorageKeyAccessToken);
            await RemoveStorageValueAsync(StorageKeyRefreshToken);
            await RemoveStorageValueAsync(StorageKeyUser);
            await RemoveStorageValueAsync(StorageKeyExpiration);

            // Notify state change
            NotifyAuthenticationStateChanged(Task.FromResult(_anonymousState));
            
            // Notify custom event
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs(_anonymousState));

            _logger.LogInformation("Authentication state cleared");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing authentication state");
        }
    }

    /// <summary>
    /// Get access token from storage
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        try
        {
            return await GetStorageValueAsync(StorageKeyAccessToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting access token");
            return null;
        }
    }

    /// <summary>
    /// Get refresh token from storage
    /// </summary>
    public async Task<string?> GetRefreshTokenAsync()
    {
        try
        {
            return await GetStorageValueAsync(StorageKeyRefreshToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting refresh token");
            return null;
        }
    }

    /// <summary>
    /// Check if current token is expired
    /// </summary>
    public async Task<bool> IsTokenExpiredAsync()
    {
        try
        {
            var accessToken = await GetAccessTokenAsync();
            // A missing or empty token counts as expired.
            if (string.IsNullOrEmpty(accessToken))
            {
                return true;
            }

            return _tokenService.IsTokenExpired(accessToken, 5);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking token expiration");
            // An error counts as expired, so callers fall into their refresh path.
            return true;
        }
    }

    /// <summary>
    /// Refresh authentication token
    /// </summary>
    public async Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        // Reports every failure as false and never clears state itself; callers decide whether to
        // clear.
        try
        {
            var refreshToken = await GetRefreshTokenAsync();
            if (string.IsNullOrEmpty(refreshToken))
            {
                _logger.LogWarning("No refresh token available");
                return false;
            }

            _logger.LogInformation("Attempting to refresh access token");

            // The stored refresh token is sent to the API, and the API's response supplies both
            // new tokens.
            var result = await _authApiService.RefreshTokenAsync(refreshToken, cancellationToken);
            
            if (!result.Success || result.Data == null)
            {
                _logger.LogWarning("Token refresh failed: {Error}", result.ErrorMessage);
                return false;
            }

            var authResponse = result.Data;
            // As at login, the user comes from the new access token's claims.
            var user = await _tokenService.GetUserFromTokenAsync(authResponse.AccessToken);
            
            if (user == null)
            {
                _logger.LogError("Failed to parse user from refreshed token");
                return false;
            }

            // Update stored tokens
            await SetAuthenticationStateAsync(user, authResponse.AccessToken, authResponse.RefreshToken, authResponse.ExpiresAt);

            // Reached only after SetAuthenticationStateAsync has stored the new tokens and raised
            // both events; if that method throws, the catch returns false.
            _logger.LogInformation("Token refresh successful");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing token");
            return false;
        }
    }

    /// <summary>
    /// Get authentication cookie for Blazor WebAssembly HttpClient calls
    /// </summary>
    public Task<string?> GetAuthCookieAsync()
    {
        // Always null; nothing is read from storage.
        return Task.FromResult<string?>(null); // Browser handles cookies automatically
    }

    /// <summary>
    /// Helper method to notify authentication state changed
    /// </summary>
    public void NotifyAuthenticationStateChanged()
    {
        // Passes the uncompleted task from GetAuthenticationStateAsync, so listeners await a fresh
        // computation that can itself refresh or clear tokens; the custom event is not raised
        // here.
        base.NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    // Storage helper methods
    private async Task<string?> GetStorageValueAsync(string key)
    {
        // InvalidOperationException is caught apart from other errors and returns null without
        // logging, covering the case where JS interop cannot run yet.
        try
        {
            // Try session storage first, then local storage
            var value = await _jsRuntime.InvokeAsync<string?>("sessionStorage.getItem", key);
            // An empty string in sessionStorage is treated as missing, so the lookup falls through
            // to localStorage.
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", key);
        }
        catch (InvalidOperationException)
        {
            // JavaScript interop not available (server-side)
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading from browser storage");
            return null;
        }
    }

    private async Task SetStorageValueAsync(string key, string value)
    {
        try
        {
            // Use local storage for persistence across browser sessions
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", key, value);
            // Removing the session copy after writing keeps a stale sessionStorage value from
            // shadowing the new localStorage one, because reads check sessionStorage first.
            await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", key); // Clear session storage
        }
        catch (InvalidOperationException)
        {
            // JavaScript interop not available (server-side)
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error writing to browser storage");
        }
    }

    private async Task RemoveStorageValueAsync(string key)
    {
        // Both stores are cleared because reads consult both; leaving either one would bring the
        // value back.
        try
        {
            // Remove from both storages
            await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", key);
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
        }
        catch (InvalidOperationException)
        {
            // JavaScript interop not available (server-side)
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing from browser storage");
        }
    }
}
