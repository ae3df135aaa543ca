/*
 * Checks AuthApiService against a FakeServer used as the HttpClient's message handler. The tests
 * cover the JSON bodies the service posts, how it turns status codes and error bodies into results
 * with Success, ErrorMessage and StatusCode, and what it returns when the transport throws.
 */
using System.Net;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelnoLia.Auth.Tests;

public class AuthApiServiceTests
{
    /// <summary>
    /// FakeServer is passed to the HttpClient constructor as its handler, so every call the service
    /// makes is answered by the test's lambda. The configuration comes from TestSupport.
    /// </summary>
    private static AuthApiService Api(FakeServer server) =>
        new(new HttpClient(server), TestSupport.Configuration(), NullLogger<AuthApiService>.Instance);

    [Fact]
    public async Task PasswordResetAndTokenCheck_PostToTheServerAndReadItsAnswers()
    {
        // Requests are routed by path. A reset succeeds only for token "good" and validation only
        // for the exact header "Bearer access-1". Anything else gets a bare 401 with no body.
        var server = new FakeServer((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/auth/forgot-password" => FakeServer.Json(HttpStatusCode.OK, "{}"),
            "/api/auth/reset-password" when body.Contains("\"token\":\"good\"") => FakeServer.Json(HttpStatusCode.OK, "{}"),
            "/api/auth/reset-password" => FakeServer.Json(HttpStatusCode.BadRequest, "{\"error\":\"Invalid or expired reset token\"}"),
            "/api/auth/validate" when request.Headers.Authorization?.ToString() == "Bearer access-1" =>
                FakeServer.Json(HttpStatusCode.OK, "{\"isValid\":true,\"username\":\"alice\",\"userId\":\"id-alice\",\"roles\":[\"User\"]}"),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized)
        });
        var api = Api(server);

        var forgot = await api.ForgotPasswordAsync(new ForgotPasswordRequest { Username = "alice" });
        var reset = await api.ResetPasswordAsync(new ResetPasswordRequest { Token = "good", NewPassword = "N3w!Passw0rd" });
        var badReset = await api.ResetPasswordAsync(new ResetPasswordRequest { Token = "bad", NewPassword = "x" });
        var valid = await api.ValidateTokenAsync("access-1");
        var invalid = await api.ValidateTokenAsync("other");

        Assert.True(forgot.Success);
        // Requests are indexed in call order. Index 0 is forgot-password, and its body carries
        // only the camelCase username.
        Assert.Equal("{\"username\":\"alice\"}", server.Requests[0].Body);
        Assert.True(reset.Success);
        Assert.Equal("{\"token\":\"good\",\"newPassword\":\"N3w!Passw0rd\"}", server.Requests[1].Body);
        Assert.False(badReset.Success);
        // The server's 400 is carried through unchanged in StatusCode.
        Assert.Equal(400, badReset.StatusCode);
        Assert.True(valid.Success);
        Assert.Equal("alice", valid.Data!.Username);
        Assert.Equal(new[] { "User" }, valid.Data.Roles);
        Assert.False(invalid.Success);
        // The fallback 401 has no body, so "Invalid token" is the service's own message for a
        // failed validation and does not come from the server.
        Assert.Equal("Invalid token", invalid.ErrorMessage);
        Assert.Equal(401, invalid.StatusCode);
    }

    /// <summary>
    /// An error key in the JSON body wins. JSON without that key falls back to "Login failed", and
    /// a body that isn't JSON is used as the message as it stands.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"Invalid username or password\"}", "Invalid username or password")]
    [InlineData("{\"message\":\"nope\"}", "Login failed")]
    [InlineData("plain text failure", "plain text failure")]
    public async Task FailedLogin_ReadsTheErrorKeyOrFallsBack(string body, string expected)
    {
        var api = Api(new FakeServer((_, _) => FakeServer.Json(HttpStatusCode.Unauthorized, body)));

        var result = await api.LoginAsync(new LoginRequest { Username = "alice", Password = "wrong" });

        Assert.False(result.Success);
        Assert.Equal(expected, result.ErrorMessage);
        Assert.Equal(401, result.StatusCode);
    }

    [Fact]
    public async Task NetworkFailure_Is503_ButLogoutStillSucceeds()
    {
        // Every request throws HttpRequestException, the exception HttpClient raises when it can't
        // reach a server.
        var api = Api(new FakeServer((_, _) => throw new HttpRequestException("connection refused")));

        var login = await api.LoginAsync(new LoginRequest { Username = "alice", Password = "x" });
        var logout = await api.LogoutAsync();

        // A transport failure becomes status 503 with a message starting "Network error".
        // LogoutAsync still reports success with an unreachable server.
        Assert.Equal(503, login.StatusCode);
        Assert.StartsWith("Network error", login.ErrorMessage);
        Assert.True(logout.Success);
    }
}
