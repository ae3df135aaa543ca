/*
 * Tests the sign-in and registration components with bUnit against a fake identity server. The
 * server accepts a login only with one password, answers guest and registration requests with
 * tokens, and refuses or 404s everything else. Each test types into inputs found by placeholder,
 * submits the form and waits for the markup. It then checks the JSON bodies the server received
 * and the tokens left in the fake browser's local storage.
 */
using System.Net;
using Bunit;
using MelnoLia.Auth.Components;
using MelnoLia.Auth.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Auth.Tests;

public class SignInComponentTests
{
    /// <summary>
    /// The login arm matches the raw JSON body, so a wrong password falls through to 401 with the
    /// error text the form should show. The guest token carries an isAnonymous claim set to true.
    /// </summary>
    private static FakeServer IdentityServer() => new((request, body) => request.RequestUri!.AbsolutePath switch
    {
        "/api/auth/login" when body.Contains("\"password\":\"Passw0rd!\"") =>
            FakeServer.Json(HttpStatusCode.OK, TestSupport.AuthResponseJson(TestSupport.Token("alice"))),
        "/api/auth/login" => FakeServer.Json(HttpStatusCode.Unauthorized, "{\"error\":\"Invalid username or password\"}"),
        "/api/auth/anonymous" => FakeServer.Json(HttpStatusCode.OK, TestSupport.AuthResponseJson(
            TestSupport.Token("guest-1", extraClaims: new System.Security.Claims.Claim("isAnonymous", "true")))),
        "/api/auth/register" => FakeServer.Json(HttpStatusCode.OK, TestSupport.AuthResponseJson(TestSupport.Token("carol"))),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound)
    });

    [Fact]
    public void SignIn_ShowsFormAndServerErrors_ThenStoresTheTokensAndReturns()
    {
        var server = IdentityServer();
        using var host = new TestHost(server);
        AuthenticationResult? signedIn = null;
        var cut = host.Render<LoginComponent>(p => p
            .Add(c => c.ReturnUrl, "/profile")
            .Add(c => c.OnLoginSuccess, (AuthenticationResult r) => signedIn = r));

        // An empty submit must show the username validation message.
        cut.Find("form").Submit();
        Assert.Contains("Username is required", cut.Markup);

        cut.Type("input[placeholder='Enter username']", "alice");
        cut.Type("input[placeholder='Enter password']", "wrong");
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Contains("Invalid username or password", cut.Markup));

        cut.Type("input[placeholder='Enter password']", "Passw0rd!");
        cut.Find(".rz-chkbox").Click(); // remember me
        cut.Find("form").Submit();
        // A successful login navigates to ReturnUrl, sends rememberMe true, passes the result to
        // OnLoginSuccess and stores both tokens. refresh-1 is the refresh token AuthResponseJson
        // gives when none is passed.
        cut.WaitForAssertion(() => Assert.EndsWith("/profile", host.Services.GetRequiredService<NavigationManager>().Uri));
        Assert.Contains("\"rememberMe\":true", server.Requests.Last().Body);
        Assert.Equal("alice", signedIn!.User!.Username);
        Assert.Equal(signedIn.AccessToken, host.Browser.LocalStorage["melnolia_auth_access_token"]);
        Assert.Equal("refresh-1", host.Browser.LocalStorage["melnolia_auth_refresh_token"]);
    }

    [Fact]
    public void ContinueAsGuest_StaysOnThePage_AndCreatesAGuestSession()
    {
        using var host = new TestHost(IdentityServer());
        var navigation = host.Services.GetRequiredService<NavigationManager>();
        AuthenticationResult? guest = null;
        var cut = host.Render<LoginComponent>(p => p.Add(c => c.OnLoginSuccess, (AuthenticationResult r) => guest = r));

        var link = cut.FindAll("a").Single(a => a.TextContent.Contains("Continue as guest"));
        // The link points at the current page, so clicking it stays put and the guest button then
        // sends the request.
        Assert.Equal(navigation.Uri, link.GetAttribute("href"));
        link.Click();
        cut.FindAll("button").Single(b => b.TextContent.Contains("Continue as Guest")).Click();

        // The null-conditional form keeps the wait retrying until the callback has run.
        cut.WaitForAssertion(() => Assert.True(guest?.User?.IsAnonymous));
        Assert.Equal("guest-1", guest!.User!.Username);
    }

    [Fact]
    public void Register_RefusesMismatchedPasswords_ThenSendsTheConsentedPrivacyChoices()
    {
        var server = IdentityServer();
        using var host = new TestHost(server);
        var cut = host.Render<RegisterComponent>();

        cut.Type("input[placeholder='Choose a username']", "carol");
        cut.Type("input[placeholder='Create a password']", "Passw0rd!");
        cut.Type("input[placeholder='Confirm your password']", "Passw0rd?");
        cut.Find("form").Submit();
        // Mismatched passwords are caught before any request is sent, as the empty request list
        // shows.
        cut.WaitForAssertion(() => Assert.Contains("Passwords do not match.", cut.Markup));
        Assert.Empty(server.Requests);

        cut.Type("input[placeholder='Confirm your password']", "Passw0rd!");
        cut.Find("form").Submit();
        // Once the passwords match, exactly one request goes out. Its body has a null email, no
        // consented features and a retention expiry sent as a string, and the returned access
        // token is then stored.
        cut.WaitForAssertion(() => Assert.Single(server.Requests));
        var body = server.Requests[0].Body;
        Assert.Contains("\"username\":\"carol\"", body);
        Assert.Contains("\"email\":null", body);
        Assert.Contains("\"consentedFeatures\":[]", body);
        Assert.Contains("\"dataRetentionExpiry\":\"", body);
        cut.WaitForAssertion(() => Assert.Contains("melnolia_auth_access_token", host.Browser.LocalStorage.Keys));
    }
}
