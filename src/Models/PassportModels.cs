namespace MelnoLia.Auth.Models;

/// <summary>
/// Passport tokens kept in browser storage; the expiry already has the buffer taken off.
/// </summary>
public class StoredTokens
{
    public string AccessToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public string? IdToken { get; set; }
    public DateTime? AccessTokenExpiry { get; set; }
}

/// <summary>
/// Where the Passport server is and how this client signs in with it.
/// </summary>
public class PassportOptions
{
    public string Authority { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
    public string PostLogoutRedirectUri { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new() { "openid", "profile" };
    public bool UsePkce { get; set; } = true;

    /// <summary>
    /// Seconds taken off expires_in, so a token counts as expired a little early.
    /// </summary>
    public int AccessTokenExpiryBufferSeconds { get; set; } = 60;
}

/// <summary>
/// The PKCE verifier, state and nonce of one authorization request, kept until the callback.
/// </summary>
public class PkceState
{
    public string CodeVerifier { get; set; } = string.Empty;
    public string CodeChallenge { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public bool LinkMode { get; set; }
}

/// <summary>
/// JSON carried in the locale_settings claim.
/// </summary>
public class LocaleSettings
{
    public string? Locale { get; set; }
    public string? DisplayCurrency { get; set; }
}
