/*
 * Supplies the access token, the refresh token and the CalroDor.Auth cookie. When a request is in
 * progress they come from HttpContext. In a Blazor Server SignalR circuit, where HttpContext is
 * null, they come from values cached on this instance or from the shared AuthTokenCache keyed by
 * user id. The user id comes from the "sub" or NameIdentifier claim, taken from HttpContext or
 * from the Blazor AuthenticationStateProvider, and is kept once found. Refresh, set and clear do
 * nothing, and the refresh-token and expiry reads need an HttpContext.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;
using System.Text.Json;

namespace MelnoLia.Auth.Services
{
    /// <summary>
    /// Authentication state provider that uses HttpContext to access authentication properties
    /// This is used when running with OIDC authentication as it provides proper token access
    /// </summary>
    public class SsoAuthenticationStateProvider : ISilverAuthenticationStateProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly AuthTokenCache _tokenCache;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SsoAuthenticationStateProvider> _logger;
        private const string AuthCookieName = "CalroDor.Auth";
        
        // Cache the auth cookie during initial request to handle Blazor Server SignalR circuit
        private string? _cachedAuthCookie;
        /// <summary>
        /// Once set, this is never cleared, so later calls on this instance skip every claim
        /// lookup.
        /// </summary>
        private string? _cachedUserId;
        /// <summary>
        /// Set after the first capture attempt even when no context or cookie was present, so that
        /// path is not retried. GetAuthCookieAsync still reads a live cookie whenever a request is
        /// present.
        /// </summary>
        private bool _initialized;

        public SsoAuthenticationStateProvider(
            IHttpContextAccessor httpContextAccessor,
            AuthTokenCache tokenCache,
            IServiceProvider serviceProvider,
            ILogger<SsoAuthenticationStateProvider> logger)
        {
            _httpContextAccessor = httpContextAccessor;
            _tokenCache = tokenCache;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        private void EnsureInitialized()
        {
            if (_initialized) return;
            
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext?.Request.Cookies != null)
            {
                if (httpContext.Request.Cookies.TryGetValue(AuthCookieName, out var cookie))
                {
                    _cachedAuthCookie = cookie;
                }
            }
            _initialized = true;
        }
        
        /// <summary>
        /// Get the current user ID from available sources
        /// </summary>
        private async Task<string?> GetCurrentUserIdAsync()
        {
            // First, try the cached value
            if (_cachedUserId != null)
            {
                return _cachedUserId;
            }

            // Second, try HttpContext (available during initial request)
            var httpContext = _httpContextAccessor.HttpContext;
            // "sub" is preferred over NameIdentifier. If neither claim exists, null is cached,
            // which leaves the next call free to search again.
            if (httpContext?.User?.Identity?.IsAuthenticated == true)
            {
                _cachedUserId = httpContext.User.FindFirst("sub")?.Value 
                    ?? httpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
                return _cachedUserId;
            }

            // Third, try the Blazor AuthenticationStateProvider (works in Blazor Server circuit)
            try
            {
                // Resolved from the service provider at call time. When none is registered, this
                // step is skipped.
                var authStateProvider = _serviceProvider.GetService<AuthenticationStateProvider>();
                if (authStateProvider != null)
                {
                    var authState = await authStateProvider.GetAuthenticationStateAsync();
                    if (authState.User.Identity?.IsAuthenticated == true)
                    {
                        _cachedUserId = authState.User.FindFirst("sub")?.Value
                            ?? authState.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
                        return _cachedUserId;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level, and the method falls through to return
                // null.
                _logger.LogDebug(ex, "Could not resolve user ID from Blazor AuthenticationStateProvider");
            }

            return null;
        }

        public async Task<string?> GetAccessTokenAsync()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            
            // During SignalR messages, HttpContext is null - ensure we've captured the cookie
            if (httpContext?.Request.Cookies != null && !_initialized)
            {
                if (httpContext.Request.Cookies.TryGetValue(AuthCookieName, out var cookie))
                {
                    _cachedAuthCookie = cookie;
                }
                _initialized = true;
            }
            
            if (httpContext != null)
            {
                // Whenever a request is present, the token comes from the authentication
                // properties and the cache is not consulted, even if that token is null.
                return await httpContext.GetTokenAsync("access_token");
            }

            // In Blazor Server SignalR circuits, HttpContext is null - retrieve from shared cache
            var userId = await GetCurrentUserIdAsync();
            if (userId != null)
            {
                var accessToken = _tokenCache.TryGetAccessToken(userId);
                if (accessToken != null)
                {
                    _logger.LogDebug("Retrieved access token from cache for user {UserId}", userId);
                    return accessToken;
                }
            }

            return null;
        }

        public async Task<string?> GetRefreshTokenAsync()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null) return null;

            return await httpContext.GetTokenAsync("refresh_token");
        }

        public async Task<bool> IsTokenExpiredAsync()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            // With no request, or a missing or unparseable "expires_at", the token counts as
            // expired.
            if (httpContext == null) return true;

            var expiresAt = await httpContext.GetTokenAsync("expires_at");
            if (string.IsNullOrEmpty(expiresAt)) return true;

            if (DateTimeOffset.TryParse(expiresAt, out var expires))
            {
                return expires <= DateTimeOffset.UtcNow;
            }

            return true;
        }

        public Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default)
        {
            // Always false: no refresh is attempted here.
            return Task.FromResult(false);
        }

        public Task SetAuthenticationStateAsync(
            SilverUser user, 
            string accessToken, 
            string? refreshToken, 
            DateTime expiration)
        {
            // Does nothing; the state is not stored on this provider.
            return Task.CompletedTask;
        }

        public Task ClearAuthenticationStateAsync()
        {
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Get the CalroDor auth cookie for WebSocket authentication to terminal
        /// </summary>
        public async Task<string?> GetAuthCookieAsync()
        {
            EnsureInitialized();
            
            // During SignalR messages, HttpContext is null - use cached value
            var httpContext = _httpContextAccessor.HttpContext;
            
            if (httpContext?.Request.Cookies != null)
            {
                // A live request cookie always wins and replaces the cached value.
                if (httpContext.Request.Cookies.TryGetValue(AuthCookieName, out var cookie))
                {
                    _cachedAuthCookie = cookie;
                    return cookie;
                }
            }
            
            // Return cached value (from initial request or shared cache)
            if (_cachedAuthCookie != null)
            {
                return _cachedAuthCookie;
            }

            // In Blazor Server SignalR circuits, retrieve from shared cache
            var userId = await GetCurrentUserIdAsync();
            if (userId != null)
            {
                // Last resort: the cookie stored in the shared cache for the resolved user.
                var cachedCookie = _tokenCache.TryGetAuthCookie(userId);
                if (cachedCookie != null)
                {
                    _logger.LogDebug("Retrieved auth cookie from cache for user {UserId}", userId);
                    return cachedCookie;
                }
            }

            return null;
        }
    }
}
