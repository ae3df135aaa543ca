/*
 * Checks the real token service against tokens from TestSupport: claims mapped to a principal and
 * a user with roles and privacy settings, rejection of expired, re-signed, foreign-issuer, altered
 * and malformed tokens, the expiry buffer, and the service's refusal to start without a secret
 * key.
 */
using System.Security.Claims;
using MelnoLia.Auth.Services;

namespace MelnoLia.Auth.Tests;

public class TokenServiceTests
{
    private readonly RealTokenService _service = TestSupport.TokenService();

    [Fact]
    public async Task ValidToken_GivesPrincipalAndUserWithRolesAndPrivacy()
    {
        var token = TestSupport.Token("alice", extraClaims: new[]
        {
            new Claim("role", "Admin"),
            new Claim("isAnonymous", "false"),
            new Claim("privacy.emailCollection", "true"),
            new Claim("privacy.consent", "analytics"),
            new Claim("privacy.consent", "email")
        });

        var principal = await _service.ValidateTokenAsync(token);
        var user = await _service.GetUserFromTokenAsync(token);

        Assert.Equal("alice", principal!.Identity!.Name);
        Assert.True(principal.IsInRole("Admin"));
        Assert.Equal("id-alice", user!.Id);
        // Roles keep token order: "User" from every test token, then the extra "Admin".
        Assert.Equal(new[] { "User", "Admin" }, user.Roles);
        Assert.True(user.Privacy.AllowEmailCollection);
        // No claim for profile data was given, so it stays false.
        Assert.False(user.Privacy.AllowProfileData);
        Assert.Equal(new[] { "analytics", "email" }, user.Privacy.ConsentedFeatures);
    }

    [Fact]
    public async Task ExpiredTamperedOrForeignTokens_AreRejected()
    {
        var expired = TestSupport.Token("bob", TimeSpan.FromMinutes(-1));
        var otherKey = TestSupport.Token("bob", key: "another-secret-key-that-is-also-32-bytes!!");
        var otherIssuer = TestSupport.Token("bob", issuer: "Someone.Else");
        var good = TestSupport.Token("bob");
        // Replaces the last two signature characters with a pair that surely differs: if the
        // second-last is 'A' it becomes "BB", otherwise "AA".
        var tampered = good[..^2] + (good[^2] == 'A' ? "BB" : "AA");

        foreach (var token in new[] { expired, otherKey, otherIssuer, tampered, "not a jwt" })
        {
            Assert.Null(await _service.ValidateTokenAsync(token));
            Assert.Null(await _service.GetUserFromTokenAsync(token));
        }
    }

    [Fact]
    public async Task UnparsableIsAnonymousClaim_GivesNoUser()
    {
        var token = TestSupport.Token("carol", extraClaims: new Claim("isAnonymous", "maybe"));

        // The signature and claims are valid, so validation succeeds; only building the user fails
        // on the unreadable flag.
        Assert.NotNull(await _service.ValidateTokenAsync(token));
        Assert.Null(await _service.GetUserFromTokenAsync(token));
    }

    [Fact]
    public void IsTokenExpired_CountsTheBufferAndUnreadableTokens()
    {
        var tenMinutes = TestSupport.Token("dave", TimeSpan.FromMinutes(10));

        // The token expires in ten minutes: a five-minute buffer leaves it usable, while a
        // fifteen-minute buffer reaches past expiry and counts it as expired.
        Assert.False(_service.IsTokenExpired(tenMinutes, 5));
        Assert.True(_service.IsTokenExpired(tenMinutes, 15));
        Assert.True(_service.IsTokenExpired("garbage"));
        Assert.Null(_service.GetTokenExpiration("garbage"));
        Assert.Empty(_service.GetTokenClaims("garbage"));
    }

    [Fact]
    public void MissingSecretKey_FailsAtConstruction()
    {
        // An empty configuration has no Jwt:SecretKey.
        var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build();

        Assert.Throws<InvalidOperationException>(() =>
            new RealTokenService(config, Microsoft.Extensions.Logging.Abstractions.NullLogger<RealTokenService>.Instance));
    }
}
