using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// JWT token service that validates JWT tokens using the secret key from configuration.
/// </summary>
public class RealTokenService : ITokenService
{
    /// <summary>
    /// Checks HS256-signed JWTs against the "Jwt" configuration section and reads user data from
    /// their claims. Only ValidateTokenAsync and GetUserFromTokenAsync check the signature; the
    /// expiry and claim helpers just parse the token.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<RealTokenService> _logger;
    private readonly JwtSecurityTokenHandler _tokenHandler;
    private readonly TokenValidationParameters _validationParameters;

    /// <summary>
    /// Creates a new instance of RealTokenService.
    /// </summary>
    /// <param name="configuration">Configuration to access JWT settings</param>
    /// <param name="logger">Logger for token validation operations</param>
    public RealTokenService(IConfiguration configuration, ILogger<RealTokenService> logger)
    {
        _configuration = configuration;
        _logger = logger;
        _tokenHandler = new JwtSecurityTokenHandler();
        
        // Configure JWT validation parameters using the "Jwt" configuration section
        var jwtSection = _configuration.GetSection("Jwt");
        // A missing SecretKey throws here, so a misconfigured host fails when the service is first
        // built rather than on the first token. Issuer and audience fall back to fixed defaults,
        // and tokens must match them exactly.
        var secretKey = jwtSection["SecretKey"] ?? throw new InvalidOperationException("JWT SecretKey not configured");
        var issuer = jwtSection["Issuer"] ?? "MelnoLia.Auth";
        var audience = jwtSection["Audience"] ?? "MelnoLia.Client";
        
        // ClockSkew of zero removes the library's default five-minute tolerance. A token is
        // rejected the moment its exp passes, so issuer and client clocks must agree closely.
        _validationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = issuer,
            ValidAudience = audience,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secretKey)),
            ClockSkew = TimeSpan.Zero // No clock skew tolerance
        };
    }

    /// <summary>
    /// Validates a JWT token and returns the claims principal.
    /// </summary>
    /// <param name="token">JWT token to validate</param>
    /// <returns>Claims principal if token is valid, null otherwise</returns>
    public async Task<ClaimsPrincipal?> ValidateTokenAsync(string token)
    {
        // ValidateToken throws rather than returning false. Every failure becomes null here, so
        // callers cannot tell expired from tampered input except through the logs.
        try
        {
            _logger.LogDebug("Validating JWT token");
            
            // Validate the token using the configured parameters
            var principal = _tokenHandler.ValidateToken(token, _validationParameters, out var validatedToken);
            
            // Additional validation for JWT token
            if (validatedToken is not JwtSecurityToken jwtToken)
            {
                _logger.LogWarning("Token validation failed: not a valid JWT");
                return null;
            }
            
            // Verify the signing algorithm
            if (!jwtToken.Header.Alg.Equals(SecurityAlgorithms.HmacSha256, StringComparison.InvariantCultureIgnoreCase))
            {
                // This runs only after the signature has been checked. It also rejects any token
                // whose header algorithm is not HS256, even if its signature verified with the
                // same key. The name comparison ignores case.
                _logger.LogWarning("Token validation failed: unexpected signing algorithm");
                return null;
            }
            
            _logger.LogDebug("Token validated successfully");
            // Task.FromResult only wraps a synchronous result; this method does no asynchronous
            // work.
            return await Task.FromResult(principal);
        }
        catch (SecurityTokenExpiredException)
        {
            // This catch must stay above SecurityTokenException because the expired exception
            // derives from it. The compiler rejects the base catch placed first. Expiry is logged
            // at Debug because it is routine, not suspicious.
            _logger.LogDebug("Token validation failed: token expired");
            return null;
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning("Token validation failed: {Message}", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token validation");
            return null;
        }
    }

    /// <summary>
    /// Extracts user information from a JWT token.
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>SilverUser object if token is valid, null otherwise</returns>
    public async Task<SilverUser?> GetUserFromTokenAsync(string token)
    {
        try
        {
            _logger.LogDebug("Extracting user from JWT token");
            
            // Validate the token's signature, issuer, audience and lifetime before reading its claims
            _tokenHandler.ValidateToken(token, _validationParameters, out var validatedToken);
            
            // These checks mirror ValidateTokenAsync. Keep both methods in step when validation
            // rules change.
            if (validatedToken is not JwtSecurityToken jwtToken)
            {
                _logger.LogWarning("Failed to parse JWT token");
                return null;
            }
            
            if (!jwtToken.Header.Alg.Equals(SecurityAlgorithms.HmacSha256, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.LogWarning("Token validation failed: unexpected signing algorithm");
                return null;
            }
            
            // Extract user information from claims
            var claims = jwtToken.Claims.ToList();
            
            // Both the long ClaimTypes URIs and the short JWT names are matched, because the
            // handler may map inbound short names to URIs. Id and Username fall back to "", the
            // optional fields to null. bool.Parse throws on anything but "true" or "false" in any
            // case, and the general catch turns that into a null user. Missing timestamps default
            // to the current time.
            var user = new SilverUser
            {
                Id = claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier || c.Type == "sub" || c.Type == "nameid")?.Value ?? "",
                Username = claims.FirstOrDefault(c => c.Type == ClaimTypes.Name || c.Type == "unique_name")?.Value ?? "",
                Email = claims.FirstOrDefault(c => c.Type == ClaimTypes.Email || c.Type == "email")?.Value,
                DisplayName = claims.FirstOrDefault(c => c.Type == "displayName")?.Value,
                AvatarUrl = claims.FirstOrDefault(c => c.Type == "avatarUrl")?.Value,
                IsAnonymous = bool.Parse(claims.FirstOrDefault(c => c.Type == "isAnonymous")?.Value ?? "false"),
                SessionId = claims.FirstOrDefault(c => c.Type == "sessionId")?.Value,
                CreatedAt = GetDateTimeFromClaim(claims, "createdAt") ?? DateTime.UtcNow,
                UpdatedAt = GetDateTimeFromClaim(claims, "updatedAt") ?? DateTime.UtcNow
            };
            
            // Extract roles
            var roles = claims
                .Where(c => c.Type == ClaimTypes.Role || c.Type == "role")
                .Select(c => c.Value)
                .ToList();
            
            // With no role claims, Roles keeps the model's default instead of being set to an
            // empty list.
            if (roles.Any())
            {
                user.Roles = roles;
            }
            
            // Extract privacy settings
            if (claims.Any(c => c.Type.StartsWith("privacy.")))
            {
                // Privacy settings are built only when at least one "privacy." claim exists. A
                // token carrying only privacy.consent still gets both flags set to false. Every
                // privacy.consent claim becomes one entry in ConsentedFeatures.
                user.Privacy = new PrivacySettings
                {
                    AllowEmailCollection = bool.Parse(claims.FirstOrDefault(c => c.Type == "privacy.emailCollection")?.Value ?? "false"),
                    AllowProfileData = bool.Parse(claims.FirstOrDefault(c => c.Type == "privacy.profileData")?.Value ?? "false"),
                    DataRetentionExpiry = GetDateTimeFromClaim(claims, "privacy.retentionExpiry"),
                    ConsentedFeatures = claims.Where(c => c.Type == "privacy.consent").Select(c => c.Value).ToList()
                };
            }
            
            _logger.LogDebug("Successfully extracted user from token: {Username}", user.Username);
            return await Task.FromResult(user);
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning("Token validation failed: {Message}", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error extracting user from token");
            return null;
        }
    }

    /// <summary>
    /// Checks if a JWT token is expired.
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <param name="bufferMinutes">Buffer time in minutes before actual expiration</param>
    /// <returns>True if token is expired or will expire within buffer time</returns>
    public bool IsTokenExpired(string token, int bufferMinutes = 5)
    {
        // This reads exp without checking the signature. With an exp of 12:00 and the default
        // buffer of 5, the token counts as expired from 11:55 on. A negative buffer would instead
        // allow use after expiry.
        try
        {
            var expiration = GetTokenExpiration(token);
            
            if (!expiration.HasValue)
            {
                _logger.LogDebug("Token has no expiration claim");
                // A token with no expiry is treated as expired, so callers never keep one
                // indefinitely.
                return true;
            }
            
            // Add buffer time
            var bufferedExpiration = expiration.Value.AddMinutes(-bufferMinutes);
            var isExpired = DateTime.UtcNow >= bufferedExpiration;
            
            _logger.LogDebug("Token expiration check: expires at {Expiration}, expired: {IsExpired}", 
                expiration.Value, isExpired);
            
            return isExpired;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking token expiration");
            return true; // Assume expired if we can't check
        }
    }

    /// <summary>
    /// Gets the expiration time from a JWT token.
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>Expiration time as DateTime, null if not found or invalid</returns>
    public DateTime? GetTokenExpiration(string token)
    {
        try
        {
            // ReadJwtToken parses only and checks neither signature nor lifetime. Malformed input
            // throws and ends in the catch below, which returns null.
            var jwtToken = _tokenHandler.ReadJwtToken(token);
            
            if (jwtToken == null)
            {
                _logger.LogWarning("Failed to parse JWT token for expiration");
                return null;
            }
            
            var expClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "exp");
            if (expClaim != null && long.TryParse(expClaim.Value, out var expTimestamp))
            {
                // exp is in Unix seconds. A value outside the range DateTimeOffset supports
                // throws, and the catch then returns null.
                return DateTimeOffset.FromUnixTimeSeconds(expTimestamp).UtcDateTime;
            }
            
            // Fallback to token's validTo property
            if (jwtToken.ValidTo != DateTime.MinValue)
            {
                return jwtToken.ValidTo;
            }
            
            _logger.LogWarning("Token has no expiration information");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting token expiration");
            return null;
        }
    }

    /// <summary>
    /// Extracts all claims from a JWT token.
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>List of claims, empty if token is invalid</returns>
    public List<Claim> GetTokenClaims(string token)
    {
        try
        {
            // These claims come from an unvalidated token, so nothing read here should be used for
            // authorization.
            var jwtToken = _tokenHandler.ReadJwtToken(token);
            
            if (jwtToken == null)
            {
                _logger.LogWarning("Failed to parse JWT token for claims");
                return new List<Claim>();
            }
            
            // Copy the claims so they are detached from the original token
            var claims = jwtToken.Claims.Select(c => new Claim(c.Type, c.Value)).ToList();
            
            _logger.LogDebug("Extracted {Count} claims from token", claims.Count);
            return claims;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error extracting claims from token");
            return new List<Claim>();
        }
    }

    /// <summary>
    /// Helper method to extract DateTime from claim (Unix timestamp or ISO string).
    /// </summary>
    private DateTime? GetDateTimeFromClaim(IEnumerable<Claim> claims, string claimType)
    {
        // Only the first claim of the given type is used. A value made only of digits is read as
        // Unix seconds, so "1700000000" never reaches the string parse. Other text is parsed with
        // the current culture. A parsed time with no kind is taken as UTC, and any other time is
        // converted to UTC.
        var claim = claims.FirstOrDefault(c => c.Type == claimType);
        if (claim == null) return null;
        
        // Try Unix timestamp first
        if (long.TryParse(claim.Value, out var unixTimestamp))
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
        }
        
        // Try ISO string
        if (DateTime.TryParse(claim.Value, out var dateTime))
        {
            return dateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) : dateTime.ToUniversalTime();
        }
        
        return null;
    }
}
