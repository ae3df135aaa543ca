using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.Tokens;
using Microsoft.JSInterop;
using Bunit;
using MelnoLia.Auth.Services;

namespace MelnoLia.Auth.Tests;

/// <summary>
/// Settings, tokens and test doubles shared by the tests.
/// </summary>
internal static class TestSupport
{
    public const string SecretKey = "test-secret-key-that-is-at-least-32-bytes-long!";
    public const string Issuer = "MelnoLia.Auth";
    public const string Audience = "MelnoLia.Client";

    public static IConfiguration Configuration(string baseUrl = "http://127.0.0.1:5999/") =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Jwt:SecretKey"] = SecretKey,
            ["Jwt:Issuer"] = Issuer,
            ["Jwt:Audience"] = Audience,
            ["AuthServer:BaseUrl"] = baseUrl
        }).Build();

    public static RealTokenService TokenService() =>
        new(Configuration(), NullLogger<RealTokenService>.Instance);

    /// <summary>
    /// An HS256 token with the given claims; expires after the lifetime (negative for an expired one).
    /// </summary>
    public static string Token(string username, TimeSpan? lifetime = null, string key = SecretKey,
        string issuer = Issuer, params Claim[] extraClaims)
    {
        var now = DateTime.UtcNow;
        var expires = now + (lifetime ?? TimeSpan.FromHours(1));
        var claims = new List<Claim>
        {
            new("sub", "id-" + username),
            new("unique_name", username),
            new("role", "User")
        };
        claims.AddRange(extraClaims);
        var token = new JwtSecurityToken(issuer, Audience, claims,
            notBefore: expires < now ? expires.AddMinutes(-5) : now,
            expires: expires,
            signingCredentials: new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    public static string AuthResponseJson(string accessToken, string refreshToken = "refresh-1") =>
        JsonSerializer.Serialize(new { accessToken, refreshToken, expiresAt = DateTime.UtcNow.AddHours(1) });
}

/// <summary>
/// Answers each request with what the test's function returns, and keeps every request with its
/// body.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _respond;

    public FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> respond) => _respond = respond;

    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        await Task.Yield(); // answers later, as a network call does
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return _respond(request, body);
    }
}

/// <summary>
/// Browser storage behind JS interop: localStorage and sessionStorage get, set and remove, and
/// location.assign, which it records.
/// </summary>
internal sealed class FakeBrowser : IJSRuntime
{
    public Dictionary<string, string> LocalStorage { get; } = new();
    public Dictionary<string, string> SessionStorage { get; } = new();
    public List<string> Navigations { get; } = new();

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
        InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        var store = identifier.StartsWith("session") ? SessionStorage : LocalStorage;
        var key = args?.FirstOrDefault()?.ToString() ?? "";
        object? result = null;
        switch (identifier.Split('.').Last())
        {
            case "getItem":
                result = store.GetValueOrDefault(key);
                break;
            case "setItem":
                store[key] = args![1]!.ToString()!;
                break;
            case "removeItem":
                store.Remove(key);
                break;
            case "assign":
                Navigations.Add(key);
                break;
            default:
                throw new InvalidOperationException("Unexpected call " + identifier);
        }
        return new ValueTask<TValue>((TValue)result!);
    }
}

/// <summary>
/// Authentication state of a fixed principal.
/// </summary>
internal sealed class FixedStateProvider : Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider
{
    private readonly ClaimsPrincipal _user;

    public FixedStateProvider(params Claim[] claims) =>
        _user = new ClaimsPrincipal(new ClaimsIdentity(claims, claims.Length == 0 ? null : "Test"));

    public override Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState> GetAuthenticationStateAsync() =>
        Task.FromResult(new Microsoft.AspNetCore.Components.Authorization.AuthenticationState(_user));
}

internal static class RenderedExtensions
{
    /// <summary>
    /// Changes the element's value, finding it again when a render that was still running replaced
    /// its handler.
    /// </summary>
    public static void Type<T>(this IRenderedComponent<T> cut, string selector, object value)
        where T : Microsoft.AspNetCore.Components.IComponent
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                cut.Find(selector).Change(value);
                return;
            }
            catch (Bunit.Rendering.UnknownEventHandlerIdException) when (attempt < 40)
            {
                Thread.Sleep(25);
            }
        }
    }
}
