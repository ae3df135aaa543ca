// Plain stand-in for the identity server that MelnoLia.Auth calls: api/auth/* under
// AuthServer:BaseUrl and Passport's /connect/* under PassportOptions.Authority. It is not a real
// sign-in service. Users, tokens and codes live in memory and are gone when it stops; password
// reset tokens are written to its console in place of mail. Access tokens are HS256 JWTs signed
// with the same Jwt settings the library validates with. Run it on this machine only:
//   dotnet run --project stubs/IdentityServer -- --urls http://127.0.0.1:5100

using System.Text.Encodings.Web;
using IdentityServer;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var store = new IdentityStore(app.Configuration, app.Logger);

static IResult Error(string message, int status) => Results.Json(new { error = message }, statusCode: status);

app.MapPost("/api/auth/register", (RegisterRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
        return Error("Username and password are required", 400);
    var user = store.Register(request);
    return user == null ? Error($"User name '{request.Username}' is already taken", 409) : Results.Ok(store.Issue(user));
});

app.MapPost("/api/auth/login", (LoginRequest request) =>
{
    var user = store.CheckPassword(request.Username, request.Password);
    return user == null ? Error("Invalid username or password", 401) : Results.Ok(store.Issue(user));
});

app.MapPost("/api/auth/anonymous", () => Results.Ok(store.Issue(store.CreateGuest())));

app.MapPost("/api/auth/refresh", (RefreshRequest request) =>
{
    var user = store.UserForRefreshToken(request.RefreshToken);
    return user == null ? Error("Unknown refresh token", 401) : Results.Ok(store.Issue(user));
});

app.MapPost("/api/auth/logout", (HttpRequest http) =>
{
    var user = store.UserFromBearer(http);
    if (user != null) store.RevokeRefreshTokens(user);
    return Results.Ok(new { success = true });
});

app.MapPost("/api/auth/change-password", (HttpRequest http, ChangePasswordRequest request) =>
{
    var user = store.UserFromBearer(http);
    if (user == null) return Error("Not signed in", 401);
    if (store.CheckPassword(user.Username, request.CurrentPassword) == null) return Error("Current password is incorrect", 400);
    store.SetPassword(user, request.NewPassword);
    return Results.Ok(new { success = true });
});

app.MapGet("/api/auth/validate", (HttpRequest http) =>
{
    var user = store.UserFromBearer(http);
    return user == null
        ? Error("Invalid token", 401)
        : Results.Ok(new UserValidationResponse { IsValid = true, Username = user.Username, UserId = user.Id, Roles = user.Roles });
});

app.MapPost("/api/auth/forgot-password", (ForgotPasswordRequest request) =>
{
    var token = store.CreateResetToken(request.Username);
    if (token != null) app.Logger.LogWarning("Password reset token for {Username}: {Token}", request.Username, token);
    return Results.Ok(new { success = true });
});

app.MapPost("/api/auth/reset-password", (ResetPasswordRequest request) =>
    store.ResetPassword(request.Token, request.NewPassword)
        ? Results.Ok(new { success = true })
        : Error("Invalid or expired reset token", 400));

// Passport (OAuth2 authorization code with PKCE, OIDC id token)

app.MapGet("/connect/authorize", (HttpRequest http) => SignInPage(http.Query.ToDictionary(q => q.Key, q => q.Value.ToString()), null));

app.MapPost("/connect/authorize", async (HttpRequest http) =>
{
    var form = (await http.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
    var user = store.CheckPassword(form.GetValueOrDefault("username") ?? "", form.GetValueOrDefault("password") ?? "");
    if (user == null) return SignInPage(form, "Invalid username or password");
    var redirectUri = form.GetValueOrDefault("redirect_uri") ?? "";
    var code = store.CreateCode(user, redirectUri, form.GetValueOrDefault("client_id"),
        form.GetValueOrDefault("code_challenge"), form.GetValueOrDefault("nonce"));
    return Results.Redirect($"{redirectUri}{(redirectUri.Contains('?') ? '&' : '?')}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(form.GetValueOrDefault("state") ?? "")}");
});

app.MapPost("/connect/token", async (HttpRequest http) =>
{
    var form = await http.ReadFormAsync();
    var tokens = form["grant_type"].ToString() switch
    {
        "authorization_code" => store.RedeemCode(form["code"].ToString(), form["redirect_uri"].ToString(), form["code_verifier"].ToString()),
        "refresh_token" => store.RefreshPassport(form["refresh_token"].ToString()),
        _ => null
    };
    return tokens == null ? Results.Json(new { error = "invalid_grant" }, statusCode: 400) : Results.Json(tokens);
});

app.MapGet("/connect/endsession", (string? post_logout_redirect_uri) =>
    string.IsNullOrEmpty(post_logout_redirect_uri)
        ? Results.Content("<p>Signed out.</p>", "text/html")
        : Results.Redirect(post_logout_redirect_uri));

app.Run();

static IResult SignInPage(IDictionary<string, string> parameters, string? error)
{
    var encoder = HtmlEncoder.Default;
    var hidden = string.Concat(parameters
        .Where(p => p.Key is not ("username" or "password"))
        .Select(p => $"<input type=\"hidden\" name=\"{encoder.Encode(p.Key)}\" value=\"{encoder.Encode(p.Value)}\">"));
    var message = error == null ? "" : $"<p class=\"error\">{encoder.Encode(error)}</p>";
    return Results.Content($"""
        <!DOCTYPE html>
        <html><head><title>Passport sign-in</title></head>
        <body><h1>Passport sign-in</h1>{message}
        <form method="post" action="/connect/authorize">{hidden}
        <p><label>User name <input name="username" autofocus></label></p>
        <p><label>Password <input name="password" type="password"></label></p>
        <p><button type="submit">Sign in</button></p>
        </form></body></html>
        """, "text/html");
}

/// <summary>
/// Body of api/auth/refresh.
/// </summary>
internal record RefreshRequest(string RefreshToken);
