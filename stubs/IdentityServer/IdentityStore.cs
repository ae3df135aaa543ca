// Part of the identity server stand-in (see Program.cs): its in-memory users, tokens and codes.

using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using MelnoLia.Auth.Models;
using Microsoft.IdentityModel.Tokens;

namespace IdentityServer;

/// <summary>
/// A user of the stand-in; the password is kept as a salted PBKDF2 hash.
/// </summary>
internal sealed class StandInUser
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required string Username { get; init; }
    public string? Email { get; init; }
    public string? DisplayName { get; init; }
    public bool IsAnonymous { get; init; }
    public PrivacySettings Privacy { get; init; } = new();
    public List<string> Roles { get; init; } = new();
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public byte[] PasswordHash { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Answer of /connect/token.
/// </summary>
internal sealed record PassportTokens(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("id_token")] string IdToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("token_type")] string TokenType = "Bearer");

internal sealed record AuthorizationCode(StandInUser User, string RedirectUri, string ClientId, string? CodeChallenge, string? Nonce, DateTime ExpiresAt);

/// <summary>
/// Users, refresh tokens, reset tokens and authorization codes, all in memory.
/// </summary>
internal sealed class IdentityStore
{
    private readonly ConcurrentDictionary<string, StandInUser> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, StandInUser> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, (StandInUser User, DateTime ExpiresAt)> _resetTokens = new();
    private readonly ConcurrentDictionary<string, AuthorizationCode> _codes = new();
    private readonly string _issuer;
    private readonly string _audience;
    private readonly SymmetricSecurityKey _key;
    private readonly TimeSpan _lifetime;
    private readonly HashSet<string> _adminUsers;
    private readonly JwtSecurityTokenHandler _handler = new();

    public IdentityStore(IConfiguration configuration, ILogger logger)
    {
        _key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:SecretKey"]
            ?? throw new InvalidOperationException("Jwt:SecretKey is not set")));
        _issuer = configuration["Jwt:Issuer"] ?? "MelnoLia.Auth";
        _audience = configuration["Jwt:Audience"] ?? "MelnoLia.Client";
        _lifetime = TimeSpan.FromMinutes(configuration.GetValue("IdentityServer:TokenLifetimeMinutes", 60.0));
        _adminUsers = new HashSet<string>(configuration.GetSection("IdentityServer:AdminUsers").Get<string[]>() ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        logger.LogInformation("Identity stand-in: tokens live {Lifetime}; admins: {Admins}", _lifetime, string.Join(", ", _adminUsers));
    }

    /// <summary>
    /// Creates the user, or returns null when the name is taken.
    /// </summary>
    public StandInUser? Register(RegisterRequest request)
    {
        var roles = new List<string> { "User" };
        if (_adminUsers.Contains(request.Username)) roles.Add("Admin");
        var user = new StandInUser
        {
            Username = request.Username.Trim(),
            Email = request.Email,
            DisplayName = request.DisplayName,
            Privacy = request.PrivacySettings,
            Roles = roles
        };
        SetPassword(user, request.Password);
        return _users.TryAdd(user.Username, user) ? user : null;
    }

    public StandInUser CreateGuest() =>
        new() { Username = "guest-" + Guid.NewGuid().ToString("N")[..8], IsAnonymous = true };

    public StandInUser? CheckPassword(string username, string password) =>
        _users.TryGetValue(username ?? "", out var user) &&
        CryptographicOperations.FixedTimeEquals(Hash(password ?? "", user.Salt), user.PasswordHash)
            ? user
            : null;

    public void SetPassword(StandInUser user, string password)
    {
        user.Salt = RandomNumberGenerator.GetBytes(16);
        user.PasswordHash = Hash(password, user.Salt);
    }

    /// <summary>
    /// A new access and refresh token pair; earlier refresh tokens stay valid until sign-out.
    /// </summary>
    public AuthResponse Issue(StandInUser user)
    {
        var expiresAt = DateTime.UtcNow + _lifetime;
        var refreshToken = NewSecret();
        _refreshTokens[refreshToken] = user;
        return new AuthResponse { AccessToken = AccessToken(user, expiresAt), RefreshToken = refreshToken, ExpiresAt = expiresAt };
    }

    public StandInUser? UserForRefreshToken(string? refreshToken) =>
        refreshToken != null && _refreshTokens.TryGetValue(refreshToken, out var user) ? user : null;

    public void RevokeRefreshTokens(StandInUser user)
    {
        foreach (var entry in _refreshTokens.Where(e => e.Value == user))
            _refreshTokens.TryRemove(entry.Key, out _);
    }

    /// <summary>
    /// The user of a valid bearer access token, or null.
    /// </summary>
    public StandInUser? UserFromBearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var principal = _handler.ValidateToken(header["Bearer ".Length..].Trim(), new TokenValidationParameters
            {
                ValidIssuer = _issuer,
                ValidAudience = _audience,
                IssuerSigningKey = _key,
                ClockSkew = TimeSpan.Zero
            }, out _);
            var name = principal.Identity?.Name;
            return name != null && _users.TryGetValue(name, out var user) ? user : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string? CreateResetToken(string username)
    {
        if (!_users.TryGetValue(username ?? "", out var user)) return null;
        var token = NewSecret();
        _resetTokens[token] = (user, DateTime.UtcNow.AddMinutes(30));
        return token;
    }

    public bool ResetPassword(string token, string newPassword)
    {
        if (!_resetTokens.TryRemove(token ?? "", out var entry) || entry.ExpiresAt < DateTime.UtcNow) return false;
        SetPassword(entry.User, newPassword);
        return true;
    }

    public string CreateCode(StandInUser user, string redirectUri, string? clientId, string? codeChallenge, string? nonce)
    {
        var code = NewSecret();
        _codes[code] = new AuthorizationCode(user, redirectUri, clientId ?? "", codeChallenge, nonce, DateTime.UtcNow.AddMinutes(5));
        return code;
    }

    /// <summary>
    /// Tokens for a code issued to the same redirect URI whose S256 challenge, when one was sent,
    /// matches the verifier; a code is used once.
    /// </summary>
    public PassportTokens? RedeemCode(string code, string redirectUri, string? codeVerifier)
    {
        if (!_codes.TryRemove(code, out var grant) || grant.ExpiresAt < DateTime.UtcNow || grant.RedirectUri != redirectUri)
            return null;
        if (!string.IsNullOrEmpty(grant.CodeChallenge) &&
            Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier ?? ""))) != grant.CodeChallenge)
            return null;
        return PassportTokensFor(grant.User, grant.ClientId, grant.Nonce);
    }

    public PassportTokens? RefreshPassport(string refreshToken)
    {
        var user = UserForRefreshToken(refreshToken);
        return user == null ? null : PassportTokensFor(user, _audience, null);
    }

    private PassportTokens PassportTokensFor(StandInUser user, string clientId, string? nonce)
    {
        var issued = Issue(user);
        var claims = new List<Claim> { new("sub", user.Id), new("name", user.Username) };
        if (nonce != null) claims.Add(new Claim("nonce", nonce));
        var idToken = _handler.WriteToken(new JwtSecurityToken(_issuer, clientId, claims, DateTime.UtcNow, issued.ExpiresAt,
            new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)));
        return new PassportTokens(issued.AccessToken, idToken, issued.RefreshToken, (int)_lifetime.TotalSeconds);
    }

    /// <summary>
    /// The claims RealTokenService reads, with issuer, audience and expiry.
    /// </summary>
    private string AccessToken(StandInUser user, DateTime expiresAt)
    {
        var claims = new List<Claim>
        {
            new("sub", user.Id),
            new("unique_name", user.Username),
            new("isAnonymous", user.IsAnonymous ? "true" : "false"),
            new("sessionId", Guid.NewGuid().ToString()),
            new("createdAt", new DateTimeOffset(user.CreatedAt).ToUnixTimeSeconds().ToString()),
            new("privacy.emailCollection", user.Privacy.AllowEmailCollection ? "true" : "false"),
            new("privacy.profileData", user.Privacy.AllowProfileData ? "true" : "false")
        };
        if (user.Email != null) claims.Add(new Claim("email", user.Email));
        if (user.DisplayName != null) claims.Add(new Claim("displayName", user.DisplayName));
        if (user.Privacy.DataRetentionExpiry is { } retention)
            claims.Add(new Claim("privacy.retentionExpiry", new DateTimeOffset(retention).ToUnixTimeSeconds().ToString()));
        claims.AddRange(user.Privacy.ConsentedFeatures.Select(feature => new Claim("privacy.consent", feature)));
        claims.AddRange(user.Roles.Select(role => new Claim("role", role)));
        return _handler.WriteToken(new JwtSecurityToken(_issuer, _audience, claims, DateTime.UtcNow, expiresAt,
            new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)));
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
