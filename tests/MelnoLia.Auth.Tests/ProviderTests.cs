/*
 * Unit-tests the server-side auth pieces built directly, without a TestHost. The cookie provider
 * reads a token from the auth cookie on the current HttpContext. The SSO provider looks tokens up
 * in an AuthTokenCache by the sub claim of the AuthenticationStateProvider it gets from the
 * service provider. The locale source parses the locale_settings claim as JSON. FixedStateProvider
 * supplies fixed claims for the last two.
 */
using System.Security.Claims;
using MelnoLia.Auth.Services;
using MelnoLia.Globalization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelnoLia.Auth.Tests;

public class ProviderTests
{
    [Fact]
    public async Task CookieProvider_SignsInFromTheAuthCookieAndKeepsItForTheCircuit()
    {
        var token = TestSupport.Token("alice");
        var context = new DefaultHttpContext();
        context.Request.Headers.Cookie = "CalroDor.Auth=" + token;
        var accessor = new HttpContextAccessor { HttpContext = context };
        var provider = new CookieAuthenticationStateProvider(accessor, TestSupport.TokenService(),
            NullLogger<CookieAuthenticationStateProvider>.Instance);

        var state = await provider.GetAuthenticationStateAsync();
        // Dropping the HttpContext mimics a later call in the same circuit, so the second read
        // must come from state kept from the first read.
        accessor.HttpContext = null;
        var later = await provider.GetAuthenticationStateAsync();

        Assert.Equal("alice", state.User.Identity!.Name);
        Assert.Equal("alice", later.User.Identity!.Name);
        // The raw cookie value is returned, the valid token is not expired, and refresh is
        // expected to report false.
        Assert.Equal(token, await provider.GetAuthCookieAsync());
        Assert.False(await provider.IsTokenExpiredAsync());
        Assert.False(await provider.RefreshTokenAsync());
    }

    [Fact]
    public async Task CookieProvider_WithoutOrWithABadCookie_IsSignedOut()
    {
        var context = new DefaultHttpContext();
        var provider = new CookieAuthenticationStateProvider(new HttpContextAccessor { HttpContext = context },
            TestSupport.TokenService(), NullLogger<CookieAuthenticationStateProvider>.Instance);

        // With no cookie at all, the result is an unauthenticated identity rather than null.
        Assert.False((await provider.GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
        // The cookie name is the same, but a token signed with another key must also be rejected.
        context.Request.Headers.Cookie = "CalroDor.Auth=" + TestSupport.Token("bob", key: "another-secret-key-that-is-also-32-bytes!!");
        Assert.False((await provider.GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
    }

    [Fact]
    public async Task SsoProvider_InACircuit_ReadsTheTokenCacheByTheUsersSubject()
    {
        var cache = new AuthTokenCache();
        // One cached entry expires in an hour, and the other has no expiry.
        cache.CacheTokens("id-alice", "access-alice", "cookie-alice", DateTimeOffset.UtcNow.AddHours(1));
        cache.CacheTokens("id-bob", "access-bob", "cookie-bob", null);
        var services = new ServiceCollection()
            .AddSingleton<AuthenticationStateProvider>(new FixedStateProvider(new Claim("sub", "id-alice")))
            .BuildServiceProvider();
        var provider = new SsoAuthenticationStateProvider(new HttpContextAccessor(), cache, services,
            NullLogger<SsoAuthenticationStateProvider>.Instance);

        Assert.Equal("access-alice", await provider.GetAccessTokenAsync());
        Assert.Equal("cookie-alice", await provider.GetAuthCookieAsync());
        Assert.True(await provider.IsTokenExpiredAsync());

        // Removal is keyed by subject, so the other user's entry stays readable.
        cache.Remove("id-alice");
        Assert.Null(await provider.GetAccessTokenAsync());
        Assert.Equal("access-bob", cache.TryGetAccessToken("id-bob"));
    }

    [Fact]
    public async Task LocalePreference_ComesFromTheLocaleSettingsClaim()
    {
        // The JSON names differ in case (Locale, displayCurrency), so the claim must be read
        // case-insensitively to match.
        ILocalePreferenceSource source = new ClaimsLocalePreferenceSource(new FixedStateProvider(
            new Claim("locale_settings", "{\"Locale\":\"de-DE\",\"displayCurrency\":\"EUR\"}")));

        Assert.Equal(new LocalePreference("de-DE", "EUR"), await source.GetAsync());
        // Broken JSON and a missing claim both give null rather than an exception.
        Assert.Null(await new ClaimsLocalePreferenceSource(new FixedStateProvider(new Claim("locale_settings", "{not json"))).GetAsync());
        Assert.Null(await new ClaimsLocalePreferenceSource(new FixedStateProvider()).GetAsync());
    }
}
