/*
 * Builds the Blazor authentication state from tokens kept in browser localStorage, decoding the
 * access token's claims through IPassportTokenService. It does not watch storage, so the UI only
 * updates when NotifyAuthStateChanged is called.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Blazor WASM authentication state provider backed by localStorage tokens.
/// Call NotifyAuthStateChanged() after login/logout to refresh UI.
/// </summary>
public class PassportAuthenticationStateProvider : AuthenticationStateProvider
{
    private const string StoredTokensKey = "passport_tokens";

    private readonly IJSRuntime _js;
    private readonly IPassportTokenService _tokenService;

    public PassportAuthenticationStateProvider(IJSRuntime js, IPassportTokenService tokenService)
    {
        _js = js;
        _tokenService = tokenService;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        try
        {
            var tokens = await GetStoredTokensAsync();
            if (tokens?.AccessToken is null)
                return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

            // Only an expiry at or before now blocks the token; tokens stored without an expiry
            // are parsed and accepted.
            if (tokens.AccessTokenExpiry.HasValue && tokens.AccessTokenExpiry.Value <= DateTime.UtcNow)
                return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

            var principal = _tokenService.ParseToken(tokens.AccessToken);
            if (principal is null)
                return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

            return new AuthenticationState(principal);
        }
        catch
        {
            // Interop, JSON and parsing failures all yield an anonymous state instead of an
            // exception.
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }
    }

    /// <summary>
    /// Hands Blazor the pending task, so subscribers receive the state once localStorage has been
    /// read.
    /// </summary>
    public void NotifyAuthStateChanged()
        => NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());

    private async Task<StoredTokens?> GetStoredTokensAsync()
    {
        try
        {
            var json = await _js.InvokeAsync<string?>("localStorage.getItem", StoredTokensKey);
            // A missing or empty entry gives null, which the caller treats the same as having no
            // token.
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<StoredTokens>(json);
        }
        catch { return null; }
    }
}
