/*
 * Runs login, registration, anonymous sessions, logout and token refresh. Each path calls an auth
 * API, turns the returned access token into a user through the token service, and hands the tokens
 * and user to the state provider. Login, registration and anonymous sessions follow the same
 * steps: API call, token parse, store, then return success. Failures and exceptions come back as
 * failure results instead of being thrown. Queries about the current user and roles read the
 * principal from the framework's AuthenticationStateProvider. State change events from the
 * concrete provider are re-raised through this service's own event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Implementation of MelnoLia authentication service
/// </summary>
public class RealAuthenticationService : IAuthenticationService
{
    private readonly IAuthApiService _authApiService;
    /// <summary>
    /// _stateProvider receives every write (set, clear, refresh), while _authStateProvider serves
    /// every read; they are injected separately, and the event relay is wired only when the read
    /// provider is the concrete RealAuthenticationStateProvider.
    /// </summary>
    private readonly ISilverAuthenticationStateProvider _stateProvider;
    private readonly ITokenService _tokenService;
    private readonly ILogger<RealAuthenticationService> _logger;
    private readonly AuthenticationStateProvider _authStateProvider;

    /// <summary>
    /// Raised only by relaying the provider's custom event, so it never fires if the injected
    /// AuthenticationStateProvider is some other type.
    /// </summary>
    public event System.EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    public RealAuthenticationService(
        IAuthApiService authApiService,
        ISilverAuthenticationStateProvider stateProvider,
        ITokenService tokenService,
        AuthenticationStateProvider authStateProvider,
        ILogger<RealAuthenticationService> logger)
    {
        _authApiService = authApiService;
        _stateProvider = stateProvider;
        _tokenService = tokenService;
        _authStateProvider = authStateProvider;
        _logger = logger;

        // Subscribe to state changes from the state provider
        if (_authStateProvider is RealAuthenticationStateProvider realStateProvider)
        {
            // The static type here selects the provider's own custom event, which that provider
            // raises from its set and clear methods, not the framework's base notification.
            realStateProvider.AuthenticationStateChanged += OnAuthenticationStateChanged;
        }
    }

    /// <summary>
    /// Handle authentication state change events
    /// </summary>
    private void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
    {
        // Re-raises with this service as sender but passes the same args, so listeners still get
        // the User the provider attached.
        AuthenticationStateChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Interface implementation for GetAuthenticationStateAsync
    /// </summary>
    public async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Every read method below comes through here, so each call may make the provider check
        // expiry and refresh or clear stored tokens.
        return await _authStateProvider.GetAuthenticationStateAsync();
    }

    /// <summary>
    /// Login with username and password
    /// </summary>
    public async Task<AuthenticationResult> LoginAsync(
        string username, 
        string password, 
        bool rememberMe = false, 
        CancellationToken cancellationToken = default)
    {
        // Exceptions from the API, token parsing or the state provider's set method (which
        // rethrows) land in the catch and become a failure whose message carries the exception
        // text; callers never see a throw.
        try
        {
            _logger.LogInformation("Attempting login for user: {Username}", username);

            var loginRequest = new LoginRequest
            {
                Username = username,
                Password = password,
                RememberMe = rememberMe
            };

            var result = await _authApiService.LoginAsync(loginRequest, cancellationToken);

            // Both the success flag and a non-null payload are required; a success with null Data
            // falls through to the failure path.
            if (result.Success && result.Data != null)
            {
                var authResponse = result.Data;
                // The user is built from the access token's claims, not from other fields of the
                // response.
                var user = await _tokenService.GetUserFromTokenAsync(authResponse.AccessToken);
                
                // Returns before anything is stored, so a token that cannot be parsed leaves the
                // previous local state untouched.
                if (user == null)
                {
                    _logger.LogError("Failed to parse user information from token");
                    return AuthenticationResult.CreateFailure("Failed to process authentication token");
                }

                // Update stored authentication state
                await _stateProvider.SetAuthenticationStateAsync(
                    user, 
                    authResponse.AccessToken, 
                    authResponse.RefreshToken, 
                    authResponse.ExpiresAt);

                // Tokens are stored and notifications raised before the result is returned, so
                // listeners see the new state first.
                _logger.LogInformation("Login successful for user: {Username}", username);
                
                return AuthenticationResult.CreateSuccess(
                    user, 
                    authResponse.AccessToken, 
                    authResponse.RefreshToken, 
                    authResponse.ExpiresAt);
            }

            _logger.LogWarning("Login failed for user: {Username}. Error: {Error}", username, result.ErrorMessage);
            // A null ErrorMessage is replaced with fixed text, so the failure always has a
            // message.
            return AuthenticationResult.CreateFailure(result.ErrorMessage ?? "Login failed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during login for user: {Username}", username);
            return AuthenticationResult.CreateFailure($"Login error: {ex.Message}");
        }
    }

    /// <summary>
    /// Login with YubiKey
    /// </summary>
    public Task<AuthenticationResult> LoginWithYubiKeyAsync(
        string username, 
        CancellationToken cancellationToken = default)
    {
        // Never contacts the API and never changes stored state; every call returns the same
        // failure result.
        _logger.LogInformation("Attempting YubiKey login for user: {Username}", username);

        _logger.LogWarning("LoginWithYubiKeyAsync called directly - use WebAuthn UI components instead");
        
        return Task.FromResult(AuthenticationResult.CreateFailure("Use WebAuthn login components for YubiKey authentication"));
    }

    /// <summary>
    /// Create anonymous session
    /// </summary>
    public async Task<AuthenticationResult> CreateAnonymousSessionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Creating anonymous session");

            var result = await _authApiService.CreateAnonymousSessionAsync(cancellationToken);

            // Same steps as LoginAsync, with the anonymous flag set on the parsed user before
            // storage.
            if (result.Success && result.Data != null)
            {
                var authResponse = result.Data;
                var user = await _tokenService.GetUserFromTokenAsync(authResponse.AccessToken);
                
                if (user == null)
                {
                    _logger.LogError("Failed to parse anonymous user information from token");
                    return AuthenticationResult.CreateFailure("Failed to create anonymous session");
                }

                // Set on the parsed object, so the serialized user and the event args carry true
                // regardless of the token's claims; GetCurrentUserAsync instead reads an
                // "isAnonymous" claim from the principal.
                user.IsAnonymous = true;

                // Update stored authentication state
                await _stateProvider.SetAuthenticationStateAsync(
                    user, 
                    authResponse.AccessToken, 
                    authResponse.RefreshToken, 
                    authResponse.ExpiresAt);

                _logger.LogInformation("Anonymous session created successfully");
                
                return AuthenticationResult.CreateSuccess(
                    user, 
                    authResponse.AccessToken, 
                    authResponse.RefreshToken, 
                    authResponse.ExpiresAt);
            }

            _logger.LogWarning("Failed to create anonymous session. Error: {Error}", result.ErrorMessage);
            return AuthenticationResult.CreateFailure(result.ErrorMessage ?? "Failed to create anonymous session");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating anonymous session");
            return AuthenticationResult.CreateFailure($"Anonymous session error: {ex.Message}");
        }
    }

    /// <summary>
    /// Register new user
    /// </summary>
    public async Task<AuthenticationResult> RegisterAsync(
        RegisterRequest registerRequest, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Attempting registration for user: {Username}", registerRequest.Username);

            var result = await _authApiService.RegisterAsync(registerRequest, cancellationToken);

            // Same success test as login: a flagged success with null Data is reported as a
            // failure.
            if (result.Success && result.Data != null)
            {
                var authResponse = result.Data;
                var user = await _tokenService.GetUserFromTokenAsync(authResponse.AccessToken);
                
                if (user == null)
                {
                    _logger.LogError("Failed to parse user information from token after registration");
                    // The message reflects that the server accepted the registration while local
                    // state stays unchanged.
                    return AuthenticationResult.CreateFailure("Registration succeeded but failed to process authentication");
                }

                // Update stored authentication state
                await _stateProvider.SetAuthenticationStateAsync(
                    user, 
                    authResponse.AccessToken, 
                    authResponse.RefreshToken, 
                    authResponse.ExpiresAt);

                _logger.LogInformation("Registration successful for user: {Username}", registerRequest.Username);
                
                return AuthenticationResult.CreateSuccess(
                    user, 
                    authResponse.AccessToken, 
                    authResponse.RefreshToken, 
                    authResponse.ExpiresAt);
            }

            _logger.LogWarning("Registration failed for user: {Username}. Error: {Error}", 
                registerRequest.Username, result.ErrorMessage);
            return AuthenticationResult.CreateFailure(result.ErrorMessage ?? "Registration failed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during registration for user: {Username}", registerRequest.Username);
            return AuthenticationResult.CreateFailure($"Registration error: {ex.Message}");
        }
    }

    /// <summary>
    /// Logout current user
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // The server is called first and local state is cleared second; if the API call throws,
        // the catch still clears local state, and the clear method swallows its own errors, so
        // this method does not throw.
        try
        {
            _logger.LogInformation("Logging out current user");

            // Call API logout to invalidate server-side session
            await _authApiService.LogoutAsync(cancellationToken);

            // Clear local authentication state
            await _stateProvider.ClearAuthenticationStateAsync();

            _logger.LogInformation("Logout completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during logout");
            
            // Fallback: clear local state even if API call fails
            await _stateProvider.ClearAuthenticationStateAsync();
        }
    }

    /// <summary>
    /// Get current authenticated user
    /// </summary>
    public async Task<SilverUser?> GetCurrentUserAsync()
    {
        // Goes through the provider, so an expired token may be refreshed or cleared before the
        // user is built.
        var authState = await GetAuthenticationStateAsync();
        var user = authState.User?.Identity;
        
        // A null identity or an unauthenticated one (such as the provider's anonymous principal)
        // yields null.
        if (user?.IsAuthenticated != true)
        {
            return null;
        }

        // Missing claims give an empty Id, an empty Username, a null Email and IsAnonymous false;
        // a claim value of "True" or "true" parses to true.
        return new SilverUser
        {
            Id = authState.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "",
            Username = user.Name ?? "",
            Email = authState.User.FindFirst(ClaimTypes.Email)?.Value,
            IsAnonymous = bool.Parse(authState.User.FindFirst("isAnonymous")?.Value ?? "false")
        };
    }

    /// <summary>
    /// Check if current user has specific role
    /// </summary>
    public async Task<bool> IsInRoleAsync(string role)
    {
        var authState = await GetAuthenticationStateAsync();
        // Delegates to ClaimsPrincipal.IsInRole, which checks each identity against that
        // identity's role claim type.
        return authState.User.IsInRole(role);
    }

    /// <summary>
    /// Get current user roles
    /// </summary>
    public async Task<List<string>> GetUserRolesAsync()
    {
        var authState = await GetAuthenticationStateAsync();
        // Returns only claims of type ClaimTypes.Role, keeping duplicates in claim order; an
        // anonymous principal gives an empty list.
        return authState.User.Claims
            .Where(c => c.Type == ClaimTypes.Role)
            .Select(c => c.Value)
            .ToList();
    }

    /// <summary>
    /// Refresh authentication state (re-validate tokens)
    /// </summary>
    public async Task RefreshAuthenticationStateAsync(CancellationToken cancellationToken = default)
    {
        // Errors are logged and swallowed, so callers get no signal that refresh or notification
        // failed.
        try
        {
            _logger.LogInformation("Refreshing authentication state");

            // Check if current tokens are expired and refresh if needed
            if (await _stateProvider.IsTokenExpiredAsync())
            {
                // IsTokenExpiredAsync also returns true when no token is stored, so with no
                // session this still tries a refresh, which fails for lack of a refresh token and
                // leads to the clear below.
                _logger.LogDebug("Token is expired or expiring soon, attempting refresh");
                var refreshed = await _stateProvider.RefreshTokenAsync(cancellationToken);
                // A failed refresh clears stored tokens, so the next state read yields the
                // anonymous principal.
                if (!refreshed)
                {
                    _logger.LogWarning("Failed to refresh token, clearing authentication state");
                    await _stateProvider.ClearAuthenticationStateAsync();
                }
            }

            // Notify that authentication state has potentially changed
            if (_authStateProvider is RealAuthenticationStateProvider realStateProvider)
            {
                // The parameterless overload re-runs the provider's state computation and raises
                // only the framework notification, not the custom event relayed above.
                realStateProvider.NotifyAuthenticationStateChanged();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing authentication state");
        }
    }
}
