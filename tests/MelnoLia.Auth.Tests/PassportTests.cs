/*
 * Exercises the Passport authorization-code flow without a host. PassportService,
 * PassportTokenService and PassportAuthenticationStateProvider are wired by hand around one
 * FakeBrowser, so the tokens the service stores are the ones the state provider reads. The main
 * test runs in order through building the authorize URL with PKCE, exchanging the code, refreshing
 * and signing out. The other tests check the end-session redirect and that the token service reads
 * claims without checking the signature.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;

namespace MelnoLia.Auth.Tests;

public class PassportTests
{
    private static readonly PassportOptions Options = new()
    {
        Authority = "http://127.0.0.1:5999/",
        ClientId = "example",
        RedirectUri = "http://localhost:5000/passport/callback",
        PostLogoutRedirectUri = "http://localhost:5000/passport"
    };

    /// <summary>
    /// Base64url without padding, as the S256 code challenge uses: for example, bytes that encode
    /// to ab+/cQ== become ab-_cQ.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    [Fact]
    public async Task SignIn_WithPkce_ExchangesTheCode_ThenRefreshesAndSignsOut()
    {
        var access = TestSupport.Token("alice");
        // The fake token endpoint grants a code exchange only for code=the-code. It grants a
        // refresh only for refresh token r-1, answering with just an access token that expires in
        // 120 seconds, and gives 400 invalid_grant otherwise.
        var server = new FakeServer((request, body) => body.Contains("grant_type=authorization_code") && body.Contains("code=the-code")
            ? FakeServer.Json(HttpStatusCode.OK, $"{{\"access_token\":\"{access}\",\"id_token\":\"id-1\",\"refresh_token\":\"r-1\",\"expires_in\":3600}}")
            : body.Contains("grant_type=refresh_token&refresh_token=r-1")
                ? FakeServer.Json(HttpStatusCode.OK, $"{{\"access_token\":\"{access}\",\"expires_in\":120}}")
                : FakeServer.Json(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}"));
        var browser = new FakeBrowser();
        var tokens = new PassportTokenService();
        var passport = new PassportService(browser, new HttpClient(server), tokens);
        var state = new PassportAuthenticationStateProvider(browser, tokens);

        var url = new Uri(await passport.BuildAuthorizationUrlAsync(Options));
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        // BuildAuthorizationUrlAsync stored the PKCE state and verifier, and the URL's state and
        // challenge must match them.
        var pkce = (await passport.GetPkceStateAsync())!;
        Assert.Equal("http://127.0.0.1:5999/connect/authorize", url.GetLeftPart(UriPartial.Path));
        Assert.Equal(pkce.State, query["state"]);
        Assert.Equal("S256", query["code_challenge_method"]);
        Assert.Equal(Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(pkce.CodeVerifier))), query["code_challenge"]);

        // A wrong code hits the 400 arm, so the exchange yields null instead of stored tokens.
        Assert.Null(await passport.ExchangeCodeAsync("other-code", pkce.State, pkce.CodeVerifier, Options));
        var stored = await passport.ExchangeCodeAsync("the-code", pkce.State, pkce.CodeVerifier, Options);
        Assert.Contains("code_verifier=" + pkce.CodeVerifier, server.Requests.Last().Body);
        // The server said expires_in 3600, but the accepted window of 3530 to 3541 seconds puts
        // the stored expiry about a minute earlier, with some slack for test timing.
        Assert.InRange(stored!.AccessTokenExpiry!.Value, DateTime.UtcNow.AddSeconds(3530), DateTime.UtcNow.AddSeconds(3541));
        // The state provider shares the browser with the service, so it sees the claims of the
        // access token the exchange just stored.
        Assert.Equal("alice", (await state.GetAuthenticationStateAsync()).User.FindFirst("unique_name")!.Value);
        Assert.Equal("id-alice", (await passport.GetCurrentUserAsync())!.FindFirst("sub")!.Value);

        var refreshed = await passport.RefreshTokenAsync("r-1", Options);
        Assert.Equal("r-1", refreshed!.RefreshToken); // kept when the server sends none
        Assert.Null(refreshed.IdToken);
        // Both token responses carry the same access token, so this checks that a valid token can
        // still be read after the refresh, not that it changed.
        Assert.Equal(access, await passport.GetValidAccessTokenAsync());

        await passport.LogoutAsync(Options);
        Assert.Empty(browser.LocalStorage);
        Assert.Empty(browser.Navigations); // the refresh carried no id token, so no end-session hop
        Assert.False((await state.GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
    }

    [Fact]
    public async Task SignOut_WithAnIdToken_GoesToTheEndSessionEndpoint()
    {
        var browser = new FakeBrowser();
        // The tokens are stored directly as serialized JSON. The space in the id token checks that
        // the hint gets URL-encoded.
        browser.LocalStorage["passport_tokens"] = "{\"AccessToken\":\"a\",\"IdToken\":\"id 1\"}";
        var passport = new PassportService(browser, new HttpClient(), new PassportTokenService());

        await passport.LogoutAsync(Options);

        // Expected: the endsession path under the authority, with id_token_hint and
        // post_logout_redirect_uri percent-encoded (space as %20, colon as %3A, slash as %2F).
        Assert.Equal("http://127.0.0.1:5999/connect/endsession?id_token_hint=id%201&post_logout_redirect_uri=http%3A%2F%2Flocalhost%3A5000%2Fpassport",
            Assert.Single(browser.Navigations));
    }

    [Fact]
    public void TokenService_ReadsClaimsWithoutValidating()
    {
        var service = new PassportTokenService();
        // The token is expired and signed with a non-default key, so the tenant can be read only
        // by parsing the claims without validation.
        var token = TestSupport.Token("alice", TimeSpan.FromMinutes(-1), key: "another-secret-key-that-is-also-32-bytes!!",
            extraClaims: new System.Security.Claims.Claim("tenant", "t-1"));

        Assert.Equal("t-1", service.GetTenantId(token));
        Assert.True(service.IsExpired(token));
        // Input that is not a token gives null from ParseToken, and IsExpired treats it as
        // expired.
        Assert.Null(service.ParseToken("not a jwt"));
        Assert.True(service.IsExpired("not a jwt"));
    }
}
