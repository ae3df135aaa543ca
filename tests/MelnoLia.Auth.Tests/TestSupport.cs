/*
 * Supplies shared test material: fixed JWT settings as in-memory configuration, HS256 tokens
 * signed with them, a JSON sign-in response, and doubles for the HTTP server, browser storage,
 * authentication state and a security key. FakeServer and FakeBrowser are what a TestHost injects,
 * so tests steer server answers through the response function and read back every request, stored
 * token and navigation afterwards. TestAuthenticator builds WebAuthn registration and assertion
 * JSON from the options a service returns, and its per-instance counter advances with each
 * response it makes.
 */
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

    /// <summary>
    /// Each call builds a fresh configuration; the default base URL is used unless a test passes
    /// its own.
    /// </summary>
    public static IConfiguration Configuration(string baseUrl = "http://127.0.0.1:5999/") =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Jwt:SecretKey"] = SecretKey,
            ["Jwt:Issuer"] = Issuer,
            ["Jwt:Audience"] = Audience,
            ["AuthServer:BaseUrl"] = baseUrl
        }).Build();

    /// <summary>
    /// Uses the same configuration as Token, so tokens made here with default arguments validate
    /// against this service.
    /// </summary>
    public static RealTokenService TokenService() =>
        new(Configuration(), NullLogger<RealTokenService>.Instance);

    /// <summary>
    /// An HS256 token with the given claims; expires after the lifetime (negative for an expired one).
    /// </summary>
    public static string Token(string username, TimeSpan? lifetime = null, string key = SecretKey,
        string issuer = Issuer, params Claim[] extraClaims)
    {
        var now = DateTime.UtcNow;
        // With no lifetime the token lasts one hour; a negative lifetime puts expiry in the past.
        var expires = now + (lifetime ?? TimeSpan.FromHours(1));
        // Every token carries these three claims; extra claims are appended after them, so an
        // extra "role" claim adds a second role after "User" instead of replacing it.
        var claims = new List<Claim>
        {
            new("sub", "id-" + username),
            new("unique_name", username),
            new("role", "User")
        };
        claims.AddRange(extraClaims);
        // For an expired token notBefore is moved five minutes before expiry so it stays earlier
        // than expires, which the token constructor requires; for example a lifetime of minus one
        // minute gives expires at now minus 1 and notBefore at now minus 6. Only the issuer and
        // key can be varied; the audience is always the fixed one.
        var token = new JwtSecurityToken(issuer, Audience, claims,
            notBefore: expires < now ? expires.AddMinutes(-5) : now,
            expires: expires,
            signingCredentials: new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Property names come from the anonymous members as written (accessToken, refreshToken,
    /// expiresAt), and expiry is one hour from the moment of the call.
    /// </summary>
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
        // Yielding first makes the handler finish asynchronously, so callers cannot rely on a
        // response that is already complete when it returns.
        await Task.Yield(); // answers later, as a network call does
        // The body is read before the response function runs, so the function and later assertions
        // both see it; a request without content is recorded with an empty string.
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
        // Only identifiers starting with "session" use SessionStorage; everything else, including
        // "location.assign", falls to LocalStorage.
        var store = identifier.StartsWith("session") ? SessionStorage : LocalStorage;
        // The first argument is the storage key, or the URL for assign; with no arguments the key
        // is empty.
        var key = args?.FirstOrDefault()?.ToString() ?? "";
        object? result = null;
        // Dispatches on the last dotted segment, so "sessionStorage.setItem" becomes "setItem" on
        // the session store; any other name throws, making unexpected interop calls fail the test.
        switch (identifier.Split('.').Last())
        {
            case "getItem":
                // A missing key yields null, as the browser's getItem does.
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
        // Null is returned for every call except a getItem that finds its key.
        return new ValueTask<TValue>((TValue)result!);
    }
}

/// <summary>
/// Authentication state of a fixed principal.
/// </summary>
internal sealed class FixedStateProvider : Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider
{
    private readonly ClaimsPrincipal _user;

    /// <summary>
    /// With no claims the identity gets no authentication type and so counts as unauthenticated;
    /// with any claims it is authenticated as "Test".
    /// </summary>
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
        // Attempts 0 to 39 retry after a 25 ms pause, about one second in all; the exception from
        // attempt 40 propagates. Each retry calls Find again so the element carries its current
        // handler.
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

/// <summary>
/// A software security key for localhost: a P-256 key that answers the service's options as the
/// browser script does, with "packed" self attestation and ES256 signatures.
/// </summary>
internal sealed class TestAuthenticator
{
    private readonly System.Security.Cryptography.ECDsa _key =
        System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Incremented on every authenticator data built, so each registration or assertion from one
    /// instance carries a higher sign count than the last.
    /// </summary>
    private uint _counter;

    /// <summary>
    /// Sixteen random bytes from a new GUID, fixed for the life of the instance.
    /// </summary>
    public byte[] CredentialId { get; } = Guid.NewGuid().ToByteArray();

    /// <summary>
    /// The public key in COSE form, as the attestation carries it.
    /// </summary>
    public byte[] CoseKey
    {
        get
        {
            // Exports only the public point, so the COSE map holds X and Y and no private part.
            var point = _key.ExportParameters(false).Q;
            var writer = new System.Formats.Cbor.CborWriter();
            writer.WriteStartMap(5);
            writer.WriteInt32(1); writer.WriteInt32(2);   // kty: EC2
            writer.WriteInt32(3); writer.WriteInt32(-7);  // alg: ES256
            writer.WriteInt32(-1); writer.WriteInt32(1);  // crv: P-256
            writer.WriteInt32(-2); writer.WriteByteString(point.X);
            writer.WriteInt32(-3); writer.WriteByteString(point.Y);
            writer.WriteEndMap();
            return writer.Encode();
        }
    }

    public string Register(Models.WebAuthnCredentialCreateOptions options)
    {
        var (challengeId, clientData) = ClientData("webauthn.create", options.Challenge);
        // Authenticator data for registration: the 37-byte header with flags 0x41 (user present
        // plus attested credential data), a 16-byte zero AAGUID, the credential id length as two
        // big-endian bytes (16 gives 0x00 0x10), the id itself, then the COSE key.
        byte[] authenticatorData = [.. AuthenticatorData(0x41), .. new byte[16],
            (byte)(CredentialId.Length >> 8), (byte)CredentialId.Length, .. CredentialId, .. CoseKey];
        var writer = new System.Formats.Cbor.CborWriter();
        writer.WriteStartMap(3);
        writer.WriteTextString("fmt"); writer.WriteTextString("packed");
        writer.WriteTextString("attStmt");
        writer.WriteStartMap(2);
        writer.WriteTextString("alg"); writer.WriteInt32(-7);
        // Self attestation: the credential's own key signs, so the statement has no certificate
        // chain.
        writer.WriteTextString("sig"); writer.WriteByteString(Sign(_key, authenticatorData, clientData));
        writer.WriteEndMap();
        writer.WriteTextString("authData"); writer.WriteByteString(authenticatorData);
        writer.WriteEndMap();
        // The id is the challenge's first part with ":cred" appended; the raw id, client data and
        // attestation object are standard Base64.
        return JsonSerializer.Serialize(new
        {
            Id = challengeId + ":cred", RawId = Convert.ToBase64String(CredentialId), Transports = new[] { "internal" },
            ClientDataJson = Convert.ToBase64String(clientData), AttestationObject = Convert.ToBase64String(writer.Encode())
        });
    }

    /// <summary>
    /// An assertion for the options, signed by this key or by the signer given.
    /// </summary>
    public string Authenticate(Models.WebAuthnCredentialRequestOptions options, TestAuthenticator? signer = null)
    {
        // Assertion data carries only the user-present flag 0x01 and no credential data.
        var (challengeId, clientData) = ClientData("webauthn.get", options.Challenge);
        var authenticatorData = AuthenticatorData(0x01);
        return JsonSerializer.Serialize(new
        {
            Id = challengeId + ":cred", RawId = Convert.ToBase64String(CredentialId),
            ClientDataJson = Convert.ToBase64String(clientData), AuthenticatorData = Convert.ToBase64String(authenticatorData),
            Signature = Convert.ToBase64String(Sign((signer ?? this)._key, authenticatorData, clientData))
        });
    }

    private byte[] AuthenticatorData(byte flags)
    {
        var counter = ++_counter;
        // The RP id hash is always SHA-256 of "localhost", followed by the flags and the counter
        // as four big-endian bytes.
        return [.. System.Security.Cryptography.SHA256.HashData("localhost"u8), flags,
            (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter];
    }

    private static byte[] Sign(System.Security.Cryptography.ECDsa key, byte[] authenticatorData, byte[] clientData) =>
        key.SignData([.. authenticatorData, .. System.Security.Cryptography.SHA256.HashData(clientData)],
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);

    private static (string ChallengeId, byte[] ClientData) ClientData(string type, string challenge)
    {
        // The challenge must contain a colon: the part before it is returned as the id and the
        // part after it must be standard Base64, re-encoded as Base64url for the client data;
        // without a colon parts[1] throws.
        var parts = challenge.Split(':');
        return (parts[0], JsonSerializer.SerializeToUtf8Bytes(new
        {
            type,
            challenge = System.Buffers.Text.Base64Url.EncodeToString(Convert.FromBase64String(parts[1])),
            origin = "http://localhost:5000"
        }));
    }
}
