/*
 * Runs the browser side of an OAuth2 authorization-code login with PKCE against the Passport
 * authority. Building the authorize URL first creates a random verifier, challenge, state and
 * nonce and saves them in localStorage. After the redirect back, the caller reads that record with
 * GetPkceStateAsync and passes the code and verifier to ExchangeCodeAsync. Token responses from
 * the exchange and from RefreshTokenAsync are saved as one JSON record that
 * GetValidAccessTokenAsync, GetCurrentUserAsync and LogoutAsync read back. Logout removes both
 * records and, when an ID token was saved, sends the browser to the end-session endpoint.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelnoLia.Auth.Models;
using Microsoft.JSInterop;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Blazor WASM implementation of Passport PKCE OAuth2 + OIDC flow.
/// Tokens are stored in localStorage so they survive across sessions.
/// </summary>
public class PassportService : IPassportService
{
    /// <summary>
    /// Same key that PassportAuthenticationStateProvider reads, so tokens saved here drive the
    /// Blazor auth state.
    /// </summary>
    private const string StoredTokensKey = "passport_tokens";
    /// <summary>
    /// Holds the serialized PkceState between the authorize redirect and the code exchange.
    /// </summary>
    private const string PkceStateKey = "passport_pkce_state";

    private readonly IJSRuntime _js;
    private readonly HttpClient _http;
    private readonly IPassportTokenService _tokenService;

    public PassportService(IJSRuntime js, HttpClient http, IPassportTokenService tokenService)
    {
        _js = js;
        _http = http;
        _tokenService = tokenService;
    }

    // -------------------------------------------------------------------------
    // Authorization URL generation
    // -------------------------------------------------------------------------

    public Task<string> BuildLinkAuthorizationUrlAsync(PassportOptions options)
        => BuildAuthorizationUrlAsync(options, linkMode: true);

    public Task<string> BuildAuthorizationUrlAsync(PassportOptions options)
        => BuildAuthorizationUrlAsync(options, linkMode: false);

    /// <summary>
    /// Stores the PKCE record before returning the URL, so it already exists when the browser comes
    /// back. Each call overwrites any earlier record.
    /// </summary>
    private async Task<string> BuildAuthorizationUrlAsync(PassportOptions options, bool linkMode)
    {
        var pkce = GeneratePkce();
        pkce.LinkMode = linkMode;
        await StorePkceStateAsync(pkce);

        // Scopes are joined with spaces and escaped as one value, so "openid profile" becomes
        // openid%20profile.
        var scopes = string.Join(" ", options.Scopes);
        var sb = new StringBuilder();
        sb.Append(options.Authority.TrimEnd('/'));
        sb.Append("/connect/authorize");
        sb.Append("?response_type=code");
        sb.Append($"&client_id={Uri.EscapeDataString(options.ClientId)}");
        sb.Append($"&redirect_uri={Uri.EscapeDataString(options.RedirectUri)}");
        sb.Append($"&scope={Uri.EscapeDataString(scopes)}");
        // State and nonce are sent on every request. Only the code challenge depends on UsePkce,
        // though the verifier is generated and stored either way.
        sb.Append($"&state={Uri.EscapeDataString(pkce.State)}");
        sb.Append($"&nonce={Uri.EscapeDataString(pkce.Nonce)}");

        if (options.UsePkce)
        {
            sb.Append($"&code_challenge={Uri.EscapeDataString(pkce.CodeChallenge)}");
            sb.Append("&code_challenge_method=S256");
        }

        return sb.ToString();
    }

    // -------------------------------------------------------------------------
    // Code exchange
    // -------------------------------------------------------------------------

    public async Task<StoredTokens?> ExchangeCodeAsync(
        string code, string state, string? codeVerifier, PassportOptions options)
    {
        // FormUrlEncodedContent sends the body as application/x-www-form-urlencoded, the format an
        // OAuth2 token endpoint accepts.
        var body = new FormUrlEncodedContent(new Dictionary<string, string?>
        {
            ["grant_type"]    = "authorization_code",
            ["code"]          = code,
            ["redirect_uri"]  = options.RedirectUri,
            ["client_id"]     = options.ClientId,
            ["code_verifier"] = codeVerifier
        });

        try
        {
            var response = await _http.PostAsync(
                options.Authority.TrimEnd('/') + "/connect/token", body);

            // A non-success status, an empty body or any exception all return null, and nothing is
            // saved in those cases.
            if (!response.IsSuccessStatusCode) return null;

            var dto = await response.Content.ReadFromJsonAsync<TokenResponseDto>();
            if (dto is null) return null;

            // Expiry is moved earlier by the configured buffer. With expires_in 3600 and a buffer
            // of 60, the token counts as expired 3540 seconds from now. A response without
            // expires_in uses the DTO default of 3600.
            var tokens = new StoredTokens
            {
                AccessToken        = dto.AccessToken,
                RefreshToken       = dto.RefreshToken,
                IdToken            = dto.IdToken,
                AccessTokenExpiry  = DateTime.UtcNow.AddSeconds(
                                         dto.ExpiresIn - options.AccessTokenExpiryBufferSeconds)
            };

            // Saved before returning, so later reads of localStorage see the new tokens.
            await StoreTokensAsync(tokens);
            return tokens;
        }
        catch { return null; }
    }

    // -------------------------------------------------------------------------
    // Refresh
    // -------------------------------------------------------------------------

    public async Task<StoredTokens?> RefreshTokenAsync(string refreshToken, PassportOptions options)
    {
        var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"]    = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"]     = options.ClientId
        });

        try
        {
            var response = await _http.PostAsync(
                options.Authority.TrimEnd('/') + "/connect/token", body);

            if (!response.IsSuccessStatusCode) return null;

            var dto = await response.Content.ReadFromJsonAsync<TokenResponseDto>();
            if (dto is null) return null;

            // If the response has no refresh_token, the one just sent is kept so the next refresh
            // can still use it.
            var tokens = new StoredTokens
            {
                AccessToken        = dto.AccessToken,
                RefreshToken       = dto.RefreshToken ?? refreshToken,
                IdToken            = dto.IdToken,
                AccessTokenExpiry  = DateTime.UtcNow.AddSeconds(
                                         dto.ExpiresIn - options.AccessTokenExpiryBufferSeconds)
            };

            await StoreTokensAsync(tokens);
            return tokens;
        }
        catch { return null; }
    }

    // -------------------------------------------------------------------------
    // Token access
    // -------------------------------------------------------------------------

    public async Task<string?> GetValidAccessTokenAsync()
    {
        var tokens = await GetStoredTokensAsync();
        if (tokens?.AccessToken is null) return null;

        // A token with no stored expiry is treated as unusable, and a token at or past its
        // buffered expiry also returns null.
        if (tokens.AccessTokenExpiry.HasValue && tokens.AccessTokenExpiry.Value > DateTime.UtcNow)
            return tokens.AccessToken;

        return null; // expired — caller should trigger refresh
    }

    // -------------------------------------------------------------------------
    // Logout
    // -------------------------------------------------------------------------

    public async Task LogoutAsync(PassportOptions options)
    {
        // Tokens are read before clearing, because the ID token is needed for the end-session URL.
        var tokens = await GetStoredTokensAsync();
        await ClearTokensAsync();

        if (!string.IsNullOrEmpty(tokens?.IdToken))
        {
            var logoutUrl =
                $"{options.Authority.TrimEnd('/')}/connect/endsession" +
                $"?id_token_hint={Uri.EscapeDataString(tokens.IdToken)}" +
                $"&post_logout_redirect_uri={Uri.EscapeDataString(options.PostLogoutRedirectUri)}";

            // Navigates the browser away through JavaScript. With no ID token, storage is still
            // cleared but no redirect happens.
            await _js.InvokeVoidAsync("location.assign", logoutUrl);
        }
    }

    // -------------------------------------------------------------------------
    // Current user
    // -------------------------------------------------------------------------

    public async Task<System.Security.Claims.ClaimsPrincipal?> GetCurrentUserAsync()
    {
        var token = await GetValidAccessTokenAsync();
        // Uses only a non-expired token, so an expired session yields null rather than stale
        // claims.
        return string.IsNullOrEmpty(token) ? null : _tokenService.ParseToken(token);
    }

    // -------------------------------------------------------------------------
    // localStorage helpers
    // -------------------------------------------------------------------------

    private async Task StoreTokensAsync(StoredTokens tokens)
    {
        var json = JsonSerializer.Serialize(tokens);
        await _js.InvokeVoidAsync("localStorage.setItem", StoredTokensKey, json);
    }

    private async Task<StoredTokens?> GetStoredTokensAsync()
    {
        try
        {
            var json = await _js.InvokeAsync<string?>("localStorage.getItem", StoredTokensKey);
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<StoredTokens>(json);
        }
        catch { return null; }
    }

    private async Task ClearTokensAsync()
    {
        await _js.InvokeVoidAsync("localStorage.removeItem", StoredTokensKey);
        // The PKCE record is removed too, so no verifier survives logout.
        await _js.InvokeVoidAsync("localStorage.removeItem", PkceStateKey);
    }

    private async Task StorePkceStateAsync(PkceState state)
    {
        var json = JsonSerializer.Serialize(state);
        await _js.InvokeVoidAsync("localStorage.setItem", PkceStateKey, json);
    }

    /// <summary>
    /// Returns the stored PKCE state without removing it.
    /// It is kept until LogoutAsync clears all tokens.
    /// </summary>
    public async Task<PkceState?> GetPkceStateAsync()
    {
        try
        {
            var json = await _js.InvokeAsync<string?>("localStorage.getItem", PkceStateKey);
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<PkceState>(json);
        }
        catch { return null; }
    }

    // -------------------------------------------------------------------------
    // PKCE generation
    // -------------------------------------------------------------------------

    private static PkceState GeneratePkce()
    {
        // 32 random bytes give a 43-character verifier after base64url encoding (44 characters
        // less one '=' of padding), inside the 43 to 128 character range PKCE requires.
        var verifierBytes = new byte[32];
        RandomNumberGenerator.Fill(verifierBytes);
        var codeVerifier = Base64UrlEncode(verifierBytes);

        using var sha256 = SHA256.Create();
        // The challenge is the base64url SHA-256 of the verifier's ASCII bytes, which is what
        // code_challenge_method S256 tells the server to check.
        var hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
        var codeChallenge = Base64UrlEncode(hash);

        // 16 bytes each encode to 24 base64 characters, which become 22 once the two '=' are
        // trimmed.
        var stateBytes  = new byte[16]; RandomNumberGenerator.Fill(stateBytes);
        var nonceBytes  = new byte[16]; RandomNumberGenerator.Fill(nonceBytes);

        return new PkceState
        {
            CodeVerifier  = codeVerifier,
            CodeChallenge = codeChallenge,
            State         = Base64UrlEncode(stateBytes),
            Nonce         = Base64UrlEncode(nonceBytes)
        };
    }

    /// <summary>
    /// Turns standard base64 into the URL-safe form: '+' and '/' become '-' and '_', and trailing
    /// padding is removed, so the values need no further escaping in a URL.
    /// </summary>
    private static string Base64UrlEncode(byte[] data)
        => Convert.ToBase64String(data)
                  .Replace("+", "-")
                  .Replace("/", "_")
                  .TrimEnd('=');

    // -------------------------------------------------------------------------
    // Internal DTO
    // -------------------------------------------------------------------------

    private class TokenResponseDto
    {
        /// <summary>
        /// Maps the snake_case fields of the token endpoint's JSON response onto these properties.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("id_token")]
        public string? IdToken { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; } = 3600;

        [System.Text.Json.Serialization.JsonPropertyName("scope")]
        public string? Scope { get; set; }
    }
}
