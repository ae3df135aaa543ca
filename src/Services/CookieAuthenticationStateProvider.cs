/*
 * Supplies Blazor with the current user by reading an auth cookie from the HTTP request and
 * passing its value to ITokenService for validation. When no request is available it falls back to
 * a value cached in the instance. Login and logout go through SetAuthenticationStateAsync and
 * ClearAuthenticationStateAsync, which overwrite that cache and raise the state-changed
 * notification. GetAccessTokenAsync, IsTokenExpiredAsync and GetAuthCookieAsync all read the same
 * cache, which the first read of the request fills once.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;
using System.Security.Claims;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Cookie-based authentication state provider for Blazor
/// </summary>
public class CookieAuthenticationStateProvider : AuthenticationStateProvider, ISilverAuthenticationStateProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ITokenService _tokenService;
    private readonly ILogger<CookieAuthenticationStateProvider> _logger;
    /// <summary>
    /// The request cookie whose value is treated as the access token and handed to the token
    /// service.
    /// </summary>
    private const string AuthCookieName = "CalroDor.Auth";
    
    // Cache the auth cookie value to avoid repeated context access
    private string? _cachedAuthCookie;
    /// <summary>
    /// Set once the request has been checked, so EnsureInitialized reads the cookie at most once;
    /// GetAuthenticationStateAsync may set it earlier when it finds the cookie.
    /// </summary>
    private bool _initialized = false;

    public CookieAuthenticationStateProvider(
        IHttpContextAccessor httpContextAccessor,
        ITokenService tokenService,
        ILogger<CookieAuthenticationStateProvider> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _tokenService = tokenService;
        _logger = logger;
    }

    /// <summary>
    /// Fills the cache from the request the first time it runs. If there is no context or no
    /// cookie, the cache keeps its current value (null unless a login set it), and the flag is
    /// still set so later calls do not look again.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initialized)
            return;

        var context = _httpContextAccessor.HttpContext;
        if (context?.Request.Cookies != null)
        {
            if (context.Request.Cookies.TryGetValue(AuthCookieName, out var cookie))
            {
                _cachedAuthCookie = cookie;
            }
        }
        _initialized = true;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        try
        {
            // Try to get fresh value from context first (works on server side)
            var context = _httpContextAccessor.HttpContext;
            string? authCookieValue = null;
            
            if (context?.Request.Cookies != null)
            {
                // When a request exists but has no such cookie, the value stays null and the
                // result is anonymous, even if a login cached a token; the cache is left as it
                // was.
                if (context.Request.Cookies.TryGetValue(AuthCookieName, out var cookie))
                {
                    authCookieValue = cookie;
                    _cachedAuthCookie = cookie; // Update cache
                    _initialized = true;
                }
            }
            else
            {
                // Fall back to cached value (for WebAssembly or when HttpContext is unavailable)
                EnsureInitialized();
                authCookieValue = _cachedAuthCookie;
            }

            if (string.IsNullOrEmpty(authCookieValue))
            {
                return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
            }

            // The token service decides validity. A null principal from it, like an empty cookie
            // value, yields an identity with no authentication type, which Blazor treats as not
            // authenticated.
            var claimsPrincipal = await _tokenService.ValidateTokenAsync(authCookieValue);
            
            if (claimsPrincipal == null)
            {
                return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
            }

            return new AuthenticationState(claimsPrincipal);
        }
        catch (Exception ex)
        {
            // Any failure, whether in cookie access or in validation, is logged and reported as
            // anonymous rather than thrown into the component tree.
            _logger.LogError(ex, "Error getting authentication state from cookie");
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }
    }

    public Task SetAuthenticationStateAsync(SilverUser user, string accessToken, string refreshToken, DateTime expiration)
    {
        _cachedAuthCookie = accessToken;
        
        // Builds the principal from the username alone; the "Cookie" authentication type makes
        // IsAuthenticated true. Subscribers get this state without the token being validated.
        var claimsPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, user.Username)
        }, "Cookie"));

        var state = new AuthenticationState(claimsPrincipal);
        
        NotifyAuthenticationStateChanged(Task.FromResult(state));
        
        return Task.CompletedTask;
    }

    public Task ClearAuthenticationStateAsync()
    {
        _cachedAuthCookie = null;
        var anonymousState = new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        NotifyAuthenticationStateChanged(Task.FromResult(anonymousState));
        return Task.CompletedTask;
    }

    public Task<string?> GetAccessTokenAsync()
    {
        EnsureInitialized();
        return Task.FromResult(_cachedAuthCookie);
    }

    public Task<string?> GetRefreshTokenAsync()
    {
        // Cookie auth handled server-side
        return Task.FromResult<string?>(null);
    }

    public async Task<bool> IsTokenExpiredAsync()
    {
        var token = await GetAccessTokenAsync();
        // A missing or empty token counts as expired, so the token service is never called with
        // nothing to check.
        if (string.IsNullOrEmpty(token))
            return true;

        return _tokenService.IsTokenExpired(token, 5);
    }

    public Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        // Cookie-based auth doesn't support token refresh on client
        return Task.FromResult(false);
    }

    public Task<string?> GetAuthCookieAsync()
    {
        EnsureInitialized();
        return Task.FromResult(_cachedAuthCookie);
    }
}
