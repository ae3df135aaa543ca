/*
 * Tests the local-storage token flow. Each test builds a TestHost around a FakeServer that answers
 * only refresh and logout, seeds the fake browser's local storage under the access and refresh
 * keys, then drives IAuthenticationService or AuthenticationStateProvider from the host's
 * services. It then checks both the requests the server recorded and what is left in storage. A
 * refresh succeeds only for the refresh token refresh-good.
 */
using System.Net;
using MelnoLia.Auth.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Auth.Tests;

public class AuthenticationServiceTests
{
    private const string AccessKey = "melnolia_auth_access_token";
    private const string RefreshKey = "melnolia_auth_refresh_token";

    /// <summary>
    /// Routes by request path. A refresh whose raw JSON body contains refresh-good gets
    /// refreshedToken plus the next refresh token refresh-next. Any other refresh token gets 401,
    /// logout gets 200 and every other path gets 404.
    /// </summary>
    private static FakeServer Server(string refreshedToken) => new((request, body) => request.RequestUri!.AbsolutePath switch
    {
        "/api/auth/refresh" when body.Contains("\"refreshToken\":\"refresh-good\"") =>
            FakeServer.Json(HttpStatusCode.OK, TestSupport.AuthResponseJson(refreshedToken, "refresh-next")),
        "/api/auth/refresh" => FakeServer.Json(HttpStatusCode.Unauthorized, "{\"error\":\"Unknown refresh token\"}"),
        "/api/auth/logout" => FakeServer.Json(HttpStatusCode.OK, "{}"),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound)
    });

    [Fact]
    public async Task SignOut_TellsTheServerAndClearsTheStoredState()
    {
        var server = Server("unused");
        using var host = new TestHost(server).SignedInAs("alice");
        host.Browser.LocalStorage[RefreshKey] = "refresh-good";
        var auth = host.Services.GetRequiredService<IAuthenticationService>();
        Assert.Equal("alice", (await auth.GetCurrentUserAsync())!.Username);

        await auth.LogoutAsync();

        // Assert.Single also shows that reading the signed-in user above made no server call, so
        // logout is the only request.
        Assert.Equal("/api/auth/logout", Assert.Single(server.Requests).Request.RequestUri!.AbsolutePath);
        Assert.Empty(host.Browser.LocalStorage);
        Assert.Null(await auth.GetCurrentUserAsync());
    }

    [Fact]
    public async Task ExpiringToken_IsRefreshedWithTheRefreshToken()
    {
        var refreshed = TestSupport.Token("alice", TimeSpan.FromHours(1));
        var server = Server(refreshed);
        using var host = new TestHost(server);
        host.Browser.LocalStorage[AccessKey] = TestSupport.Token("alice", TimeSpan.FromMinutes(2)); // inside the 5-minute buffer
        host.Browser.LocalStorage[RefreshKey] = "refresh-good";
        var provider = host.Services.GetRequiredService<AuthenticationStateProvider>();

        // Reading the state is what starts the refresh here. The stored token has two minutes
        // left, so refresh-good is exchanged and both returned tokens replace the stored ones.
        var state = await provider.GetAuthenticationStateAsync();

        Assert.Equal("alice", state.User.Identity!.Name);
        Assert.Equal(refreshed, host.Browser.LocalStorage[AccessKey]);
        Assert.Equal("refresh-next", host.Browser.LocalStorage[RefreshKey]);
        Assert.Single(server.Requests);
        await host.Services.GetRequiredService<IAuthenticationService>().RefreshAuthenticationStateAsync();
        Assert.Single(server.Requests); // a fresh token is not refreshed again
    }

    [Fact]
    public async Task FailedRefreshOrBadToken_SignsOut()
    {
        using var refused = new TestHost(Server("unused"));
        // This token expired a minute ago, so a refresh is tried. refresh-revoked gets the 401
        // arm, and both keys are expected to be removed.
        refused.Browser.LocalStorage[AccessKey] = TestSupport.Token("alice", TimeSpan.FromMinutes(-1));
        refused.Browser.LocalStorage[RefreshKey] = "refresh-revoked";
        await refused.Services.GetRequiredService<IAuthenticationService>().RefreshAuthenticationStateAsync();
        Assert.Empty(refused.Browser.LocalStorage);

        using var forged = new TestHost(Server("unused"));
        // Signed with a key other than TestSupport.Token's default, and no refresh token is
        // stored, so the token must be rejected outright and storage emptied.
        forged.Browser.LocalStorage[AccessKey] = TestSupport.Token("alice", key: "another-secret-key-that-is-also-32-bytes!!");
        var state = await forged.Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync();
        Assert.False(state.User.Identity!.IsAuthenticated);
        Assert.Empty(forged.Browser.LocalStorage);
    }
}
