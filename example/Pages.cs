/*
 * Pages of the example app, each building its render tree in code and handing the real work to the
 * library's components. HomePage and AccountPage read the cascaded authentication state,
 * AccountPage redirecting to login when signed out and otherwise picking a component by URL path.
 * LoginPage hooks LoginComponent's success callback to register a server-side session, using the
 * ClientInfo that Routes cascades. PassportPage spans two routes: the first starts the
 * authorization-code flow, and the callback compares the returned state with the stored PKCE state
 * before exchanging the code.
 */
using System.Security.Claims;
using MelnoLia.Auth.Components;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MelnoLia.Auth.Example;

/// <summary>
/// Home: who is signed in, and a link to each page.
/// </summary>
[Route("/")]
public class HomePage : ComponentBase
{
    /// <summary>
    /// Rendered in this order as the home page's list of links.
    /// </summary>
    private static readonly (string Path, string Text)[] Links =
    {
        ("/login", "Sign in"), ("/register", "Register"), ("/profile", "Profile and password"),
        ("/privacy", "Privacy, export, audit log"), ("/sessions", "Sessions"), ("/webauthn", "Security keys"),
        ("/admin", "Admin only"), ("/passport", "Passport sign-in"), ("/logout", "Sign out")
    };

    [CascadingParameter] private Task<AuthenticationState>? AuthenticationState { get; set; }

    /// <summary>
    /// Computed in OnParametersSetAsync so that BuildRenderTree stays synchronous.
    /// </summary>
    private string who = "";

    protected override async Task OnParametersSetAsync()
    {
        // With no cascaded authentication state the user is null and the text becomes "Not signed
        // in".
        var user = AuthenticationState == null ? null : (await AuthenticationState).User;
        // For a user "alice" with isAnonymous "true" and role claims Admin and User, this gives
        // "Signed in as alice (guest), roles: Admin, User"; only the exact lowercase value "true"
        // adds "(guest)".
        who = user?.Identity?.IsAuthenticated == true
            ? $"Signed in as {user.Identity.Name}{(user.FindFirst("isAnonymous")?.Value == "true" ? " (guest)" : "")}, roles: {string.Join(", ", user.FindAll(ClaimTypes.Role).Select(c => c.Value))}"
            : "Not signed in";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1>MelnoLia.Auth example</h1>");
        builder.OpenElement(1, "p");
        builder.AddAttribute(2, "id", "who");
        builder.AddContent(3, who);
        builder.CloseElement();
        builder.OpenElement(4, "ul");
        // Every iteration reuses sequences 5 to 8 for sibling items. The list is fixed, so the
        // items need no keys.
        foreach (var (path, text) in Links)
        {
            builder.OpenElement(5, "li");
            builder.OpenElement(6, "a");
            builder.AddAttribute(7, "href", path);
            builder.AddContent(8, text);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>
/// Sign in or continue as guest; each sign-in registers a server-side session.
/// </summary>
[Route("/login")]
[Route("/auth/login")]
public class LoginPage : ComponentBase
{
    [Inject] private ISessionService SessionService { get; set; } = default!;
    [CascadingParameter] private ClientInfo? Client { get; set; }
    /// <summary>
    /// Passed on unchanged to LoginComponent, which decides where to go after sign-in.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")] private string? ReturnUrl { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LoginComponent>(0);
        builder.AddComponentParameter(1, nameof(LoginComponent.ReturnUrl), ReturnUrl);
        builder.AddComponentParameter(2, nameof(LoginComponent.EnableYubiKey), true);
        // Created with this page as receiver, so the page re-renders after RegisterSession
        // finishes.
        builder.AddComponentParameter(3, nameof(LoginComponent.OnLoginSuccess),
            EventCallback.Factory.Create<AuthenticationResult>(this, RegisterSession));
        builder.CloseComponent();
    }

    /// <summary>
    /// The session is keyed by user name, since SessionManagerComponent looks sessions up by the
    /// identity's name.
    /// </summary>
    private async Task RegisterSession(AuthenticationResult result)
    {
        // CreateFailure leaves User unset, so a failed result creates no session.
        if (result.User == null) return;
        // Anonymous users are recorded with method "Guest" and all others with "Password"; without
        // a cascaded ClientInfo, address and agent are sent as null.
        await SessionService.CreateSessionAsync(new CreateSessionRequest
        {
            UserId = result.User.Username,
            Username = result.User.Username,
            IpAddress = Client?.IpAddress,
            UserAgent = Client?.UserAgent,
            AuthenticationMethod = result.User.IsAnonymous ? "Guest" : "Password"
        });
    }
}

[Route("/register")]
public class RegisterPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RegisterComponent>(0);
        builder.CloseComponent();
    }
}

/// <summary>
/// The signed-in user's own pages; signed out, each sends the browser to the login page and back.
/// </summary>
[Route("/profile")]
[Route("/privacy")]
[Route("/sessions")]
[Route("/webauthn")]
public class AccountPage : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationState { get; set; }

    /// <summary>
    /// Null until the first OnParametersSetAsync completes, so the render before the await finishes
    /// draws nothing instead of redirecting.
    /// </summary>
    private bool? signedIn;
    private string path = "";

    protected override async Task OnParametersSetAsync()
    {
        path = "/" + Navigation.ToBaseRelativePath(Navigation.Uri).Split('?')[0];
        // A missing authentication state counts as signed out.
        signedIn = AuthenticationState != null && (await AuthenticationState).User.Identity?.IsAuthenticated == true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (signedIn == false)
        {
            builder.OpenComponent<RedirectToLogin>(0);
            builder.AddComponentParameter(1, nameof(RedirectToLogin.LoginPath), "/login");
            // The return path carries no query string, since it was cut off above.
            builder.AddComponentParameter(2, nameof(RedirectToLogin.ReturnUrl), path);
            builder.CloseComponent();
            return;
        }
        if (signedIn == null) return;

        builder.AddMarkupContent(3, "<p><a href=\"/\">Home</a></p>");
        // Any path other than the first three maps to WebAuthnComponent, which here covers
        // "/webauthn", the only other route. The chosen component receives no parameters.
        builder.OpenComponent(4, path switch
        {
            "/profile" => typeof(UserProfileComponent),
            "/privacy" => typeof(PrivacyControlsComponent),
            "/sessions" => typeof(SessionManagerComponent),
            _ => typeof(WebAuthnComponent)
        });
        builder.CloseComponent();
    }
}

[Route("/admin")]
public class AdminPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p><a href=\"/\">Home</a></p>");
        builder.OpenComponent<RoleGuard>(1);
        // RoleGuard decides whether the child content appears; this page supplies only the
        // required role and the markup.
        builder.AddComponentParameter(2, nameof(RoleGuard.RequiredRoles), "Admin");
        builder.AddComponentParameter(3, nameof(RoleGuard.ChildContent),
            (RenderFragment)(content => content.AddMarkupContent(4, "<h2 id=\"admin-content\">Administration</h2><p>Only users with the Admin role see this.</p>")));
        builder.CloseComponent();
    }
}

[Route("/logout")]
public class LogoutPage : ComponentBase
{
    [Inject] private IAuthenticationService AuthService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Runs once per component instance. "Signing out..." shows while LogoutAsync is awaited, then
    /// the browser goes home.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await AuthService.LogoutAsync();
        Navigation.NavigateTo("/");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, "Signing out...");
}

/// <summary>
/// Passport sign-in: /passport starts it, /passport/callback checks the state, exchanges the code
/// with the stored PKCE verifier and shows the Passport user, with refresh and sign-out.
/// </summary>
[Route("/passport")]
[Route("/passport/callback")]
public class PassportPage : ComponentBase
{
    [Inject] private PassportService Passport { get; set; } = default!;
    [Inject] private PassportAuthenticationStateProvider PassportState { get; set; } = default!;
    [Inject] private PassportOptions Options { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Both are filled only on the callback route, from the query string the Passport server
    /// appends.
    /// </summary>
    [SupplyParameterFromQuery(Name = "code")] private string? Code { get; set; }
    [SupplyParameterFromQuery(Name = "state")] private string? State { get; set; }

    /// <summary>
    /// Held only by this instance, set by a code exchange or a refresh. On a fresh load it is null
    /// even when PassportState reports a signed-in user, so the refresh button is absent.
    /// </summary>
    private StoredTokens? tokens;
    private ClaimsPrincipal? user;
    private string statusMessage = "";
    private bool isError;

    protected override async Task OnInitializedAsync()
    {
        // Without a code, as on /passport itself, only the current user is loaded.
        if (!string.IsNullOrEmpty(Code))
        {
            var pkce = await Passport.GetPkceStateAsync();
            // No stored PKCE state, or a state that differs from the query's (stored "abc",
            // returned "abd"), stops the flow before any exchange.
            if (pkce == null || pkce.State != State)
            {
                SetStatus("The state does not match this sign-in", true);
            }
            else
            {
                // The stored verifier proves to the token endpoint that this client started the
                // request; a null result means the exchange failed.
                tokens = await Passport.ExchangeCodeAsync(Code, State, pkce.CodeVerifier, Options);
                SetStatus(tokens == null ? "The code exchange failed" : "Signed in with Passport", tokens == null);
            }
        }
        // Runs on every path, including failures, so an earlier Passport sign-in still shows.
        await LoadUser();
    }

    private async Task LoadUser()
    {
        var state = await PassportState.GetAuthenticationStateAsync();
        // Kept only when authenticated; null selects the signed-out view.
        user = state.User.Identity?.IsAuthenticated == true ? state.User : null;
    }

    private void SetStatus(string message, bool error)
    {
        statusMessage = message;
        isError = error;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p><a href=\"/\">Home</a></p><h2>Passport</h2>");
        if (!string.IsNullOrEmpty(statusMessage))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert " + (isError ? "alert-danger" : "alert-success"));
            builder.AddContent(3, statusMessage);
            builder.CloseElement();
        }

        if (user == null)
        {
            builder.AddMarkupContent(4, "<p id=\"passport-user\">Not signed in with Passport</p>");
            // Sequences 5, 12 and 13 place each button in this method's numbering; AddButton
            // numbers its own contents.
            AddButton(builder, 5, "Sign in with Passport", SignIn);
            return;
        }

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "id", "passport-user");
        // If the token has no unique_name claim, the text ends after the colon.
        builder.AddContent(8, "Passport user: " + user.FindFirst("unique_name")?.Value);
        builder.CloseElement();
        builder.OpenElement(9, "ul");
        foreach (var claim in user.Claims)
        {
            builder.OpenElement(10, "li");
            builder.AddContent(11, $"{claim.Type}: {claim.Value}");
            builder.CloseElement();
        }
        builder.CloseElement();
        // The refresh button appears only when this instance holds a refresh token, which the
        // handler below relies on.
        if (tokens?.RefreshToken != null)
        {
            AddButton(builder, 12, "Refresh token", Refresh);
        }
        AddButton(builder, 13, "Sign out of Passport", SignOut);
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick)
    {
        // The region lets the button's contents number from 0 whichever sequence the caller
        // passes.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-primary me-2");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The library builds the authorization URL from the options, and the browser leaves the app to
    /// sign in.
    /// </summary>
    private async Task SignIn() => Navigation.NavigateTo(await Passport.BuildAuthorizationUrlAsync(Options));

    private async Task Refresh()
    {
        // The null-forgiving operators rely on this handler being wired only to the button shown
        // when tokens.RefreshToken is set.
        var refreshed = await Passport.RefreshTokenAsync(tokens!.RefreshToken!, Options);
        if (refreshed == null)
        {
            SetStatus("The token refresh failed", true);
            return;
        }
        tokens = refreshed;
        SetStatus($"Token refreshed, valid until {refreshed.AccessTokenExpiry:yyyy-MM-dd HH:mm:ss} UTC", false);
        // Listeners of the state provider are told first; LoadUser then reads the claims again for
        // this page.
        PassportState.NotifyAuthStateChanged();
        await LoadUser();
    }

    private async Task SignOut()
    {
        await Passport.LogoutAsync(Options);
        // Clearing the tokens also removes the refresh button on the next render.
        tokens = null;
        SetStatus("Signed out of Passport", false);
        await LoadUser();
    }
}
