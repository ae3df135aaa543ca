/*
 * Renders a sign-in card from a hand-built render tree and runs three login paths against the
 * injected authentication service: username and password, YubiKey, and a guest session.
 * BuildRenderTree wraps BuildCardContent in a card, which shows either the guest options or an
 * EditForm filled by BuildLoginForm, depending on IsAnonymousMode. The form inputs write straight
 * into the shared loginRequest. Each handler sets IsLoading and clears ErrorMessage before
 * awaiting the service, then on success raises OnLoginSuccess and navigates. A ReturnUrl is
 * followed only when IsLocalUrl places it on the app's own scheme, host and port; otherwise
 * navigation goes to the root.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;

namespace MelnoLia.Auth.Components;

/// <summary>
/// Login component with support for standard login, YubiKey and anonymous login.
/// </summary>
public class LoginComponent : ComponentBase
{
    /// <summary>
    /// CSS appended after the card on each render: it centers the container, caps the card at 400px
    /// wide, and defines the spin keyframes that the submit button's icon uses while IsLoading is
    /// true.
    /// </summary>
    private const string Styles = """
<style>
    .auth-container {
        display: flex;
        justify-content: center;
        align-items: center;
        min-height: 400px;
        padding: 1rem;
    }

    .login-card {
        width: 100%;
        max-width: 400px;
    }

    .spin-animation {
        animation: spin 1s linear infinite;
    }

    @keyframes spin {
        from { transform: rotate(0deg); }
        to { transform: rotate(360deg); }
    }
</style>
""";

    /// <summary>
    /// Both services are set by dependency injection before OnInitialized runs, so the
    /// null-forgiving initializers only silence the nullable warning.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IAuthenticationService AuthService { get; set; } = null!;

    /// <summary>
    /// A single instance serves as both the EditForm model and the target of every input's
    /// ValueChanged callback, so the validator and HandleLogin read exactly what the user typed.
    /// </summary>
    private LoginRequest loginRequest = new();
    /// <summary>
    /// While true, the submit and YubiKey buttons are disabled and the submit label switches to the
    /// spinning icon.
    /// </summary>
    private bool IsLoading;
    /// <summary>
    /// Each attempt sets this to null before its await, so an old failure message does not linger
    /// beside a new attempt.
    /// </summary>
    private string? ErrorMessage;
    /// <summary>
    /// Chooses which view BuildCardContent renders: the guest options when true, the account form
    /// when false.
    /// </summary>
    private bool IsAnonymousMode;

    /// <summary>
    /// Callback invoked when login is successful.
    /// </summary>
    [Parameter] public EventCallback<AuthenticationResult> OnLoginSuccess { get; set; }

    /// <summary>
    /// Whether to enable YubiKey authentication option.
    /// </summary>
    [Parameter] public bool EnableYubiKey { get; set; }

    /// <summary>
    /// Whether to allow anonymous login option.
    /// </summary>
    [Parameter] public bool AllowAnonymous { get; set; } = true;

    /// <summary>
    /// URL to redirect after successful login.
    /// </summary>
    [Parameter] public string? ReturnUrl { get; set; }

    /// <summary>
    /// Sequence numbers are hard-coded per call site and must stay the same on every render so
    /// Blazor's diff can match frames between renders. The card content is passed as a
    /// RenderFragment and is built when the card renders its child content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-container");
        builder.OpenComponent<RadzenCard>(2);
        builder.AddComponentParameter(3, "class", "login-card");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
        builder.CloseElement();
        // The style block is raw markup placed after the container div rather than inside the
        // card.
        builder.AddMarkupContent(127, "\n\n");
        builder.AddMarkupContent(128, Styles);
    }

    /// <summary>
    /// The title text and the view both follow IsAnonymousMode, so flipping that flag from either
    /// link or button swaps the whole card body on the next render.
    /// </summary>
    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenText>(5);
        builder.AddComponentParameter(6, "TextStyle", TextStyle.H4);
        builder.AddComponentParameter(7, "TagName", TagName.H2);
        builder.AddComponentParameter(8, "class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(title =>
            title.AddContent(10, IsAnonymousMode ? "Continue as Guest" : "Sign In")));
        builder.CloseComponent();

        // The alert appears only for a non-empty message, and a handler clearing it to null hides
        // the alert on the next render.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenComponent<RadzenAlert>(11);
            builder.AddComponentParameter(12, "AlertStyle", AlertStyle.Danger);
            builder.AddComponentParameter(13, "ShowIcon", true);
            builder.AddComponentParameter(14, "Variant", Variant.Flat);
            builder.AddComponentParameter(15, "Shade", Shade.Darker);
            builder.AddComponentParameter(16, "class", "mb-3");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(alert => alert.AddContent(18, ErrorMessage)));
            builder.CloseComponent();
        }

        // The early return skips the form and the register and guest links, so guest mode shows
        // only its own two buttons.
        if (IsAnonymousMode)
        {
            BuildAnonymousOptions(builder);
            return;
        }

        builder.OpenComponent<EditForm>(38);
        builder.AddComponentParameter(39, "Model", loginRequest);
        // OnValidSubmit fires only after the EditContext passes validation, so HandleLogin never
        // runs with input the validator rejected.
        builder.AddComponentParameter(40, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
        // The lambda ignores the EditContext and returns the BuildLoginForm method group as the
        // form body.
        builder.AddAttribute(41, "ChildContent", (RenderFragment<EditContext>)(context => BuildLoginForm));
        builder.CloseComponent();

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "text-center mt-3");
        builder.OpenComponent<RadzenLink>(119);
        builder.AddComponentParameter(120, "Path", "/register");
        builder.AddComponentParameter(121, "Text", "Create new account");
        builder.CloseComponent();
        builder.AddMarkupContent(122, "\n");
        builder.AddMarkupContent(123, "<span class=\"mx-2\">|</span>\n");
        builder.OpenComponent<RadzenLink>(124);
        // This handler only sets the flag; the view change comes from the re-render that follows
        // the event.
        builder.AddComponentParameter(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { IsAnonymousMode = true; }));
        builder.AddComponentParameter(126, "Text", "Continue as guest");
        // RadzenLink always renders an href; pointing it at this page keeps the click on the login
        // form instead of navigating to the base address.
        builder.AddComponentParameter(129, "Path", Navigation.Uri);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The first button starts a guest session. The second clears IsAnonymousMode, which returns
    /// the card to the account form.
    /// </summary>
    private void BuildAnonymousOptions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenText>(19);
        builder.AddComponentParameter(20, "TextStyle", TextStyle.Body2);
        builder.AddComponentParameter(21, "class", "mb-3");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
            text.AddContent(23, "Continue without creating an account. You can always sign up later.")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(24);
        builder.AddComponentParameter(25, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAnonymousSession));
        builder.AddComponentParameter(26, "Variant", Variant.Filled);
        builder.AddComponentParameter(27, "Size", ButtonSize.Large);
        builder.AddComponentParameter(28, "class", "w-100 mb-2");
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddContent(30, "Continue as Guest")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(31);
        builder.AddComponentParameter(32, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { IsAnonymousMode = false; }));
        builder.AddComponentParameter(33, "Variant", Variant.Outlined);
        builder.AddComponentParameter(34, "Size", ButtonSize.Small);
        builder.AddComponentParameter(35, "class", "w-100");
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(content => content.AddContent(37, "Sign in with account")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders inside the EditForm, so the validator and the ValidationMessage components bind to
    /// the form's EditContext.
    /// </summary>
    private void BuildLoginForm(RenderTreeBuilder builder)
    {
        // Registers data-annotation validation on the enclosing EditContext. Without it, neither
        // the ValidationMessage entries nor the OnValidSubmit gating would check the model's
        // attributes.
        builder.OpenComponent<DataAnnotationsValidator>(42);
        builder.CloseComponent();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "mb-3");
        builder.OpenComponent<RadzenText>(46);
        builder.AddComponentParameter(47, "TextStyle", TextStyle.Subtitle2);
        builder.AddComponentParameter(48, "TagName", TagName.Auto);
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(label => label.AddContent(50, "Username")));
        builder.CloseComponent();
        builder.OpenComponent<RadzenTextBox>(52);
        builder.AddComponentParameter(53, "Placeholder", "Enter username");
        builder.AddComponentParameter(54, "class", "w-100");
        // Value, ValueChanged and ValueExpression together make a two-way binding. ValueExpression
        // identifies the model field so validation state can be tracked for it.
        builder.AddComponentParameter(55, "Value", loginRequest.Username);
        builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { loginRequest.Username = value; }));
        builder.AddComponentParameter(57, "ValueExpression", (Expression<Func<string>>)(() => loginRequest.Username));
        builder.CloseComponent();
        builder.OpenComponent<ValidationMessage<string>>(59);
        // Shows validation errors only for the field that the For expression names.
        builder.AddComponentParameter(60, "For", (Expression<Func<string>>)(() => loginRequest.Username));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "mb-3");
        builder.OpenComponent<RadzenText>(64);
        builder.AddComponentParameter(65, "TextStyle", TextStyle.Subtitle2);
        builder.AddComponentParameter(66, "TagName", TagName.Auto);
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(label => label.AddContent(68, "Password")));
        builder.CloseComponent();
        builder.OpenComponent<RadzenPassword>(70);
        builder.AddComponentParameter(71, "Placeholder", "Enter password");
        builder.AddComponentParameter(72, "class", "w-100");
        builder.AddComponentParameter(73, "Value", loginRequest.Password);
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { loginRequest.Password = value; }));
        builder.AddComponentParameter(75, "ValueExpression", (Expression<Func<string>>)(() => loginRequest.Password));
        builder.CloseComponent();
        builder.OpenComponent<ValidationMessage<string>>(77);
        builder.AddComponentParameter(78, "For", (Expression<Func<string>>)(() => loginRequest.Password));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "mb-3");
        // The Name here matches the label's Component parameter below, which associates the
        // "Remember me" label with this checkbox.
        builder.OpenComponent<RadzenCheckBox<bool>>(82);
        builder.AddComponentParameter(83, "Name", "RememberMe");
        builder.AddComponentParameter(84, "Value", loginRequest.RememberMe);
        builder.AddComponentParameter(85, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { loginRequest.RememberMe = value; }));
        builder.AddComponentParameter(86, "ValueExpression", (Expression<Func<bool>>)(() => loginRequest.RememberMe));
        builder.CloseComponent();
        builder.AddMarkupContent(87, "\n");
        builder.OpenComponent<RadzenLabel>(88);
        builder.AddComponentParameter(89, "Text", "Remember me");
        builder.AddComponentParameter(90, "Component", "RememberMe");
        builder.AddComponentParameter(91, "class", "ms-2");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<RadzenButton>(93);
        builder.AddComponentParameter(94, "ButtonType", ButtonType.Submit);
        builder.AddComponentParameter(95, "Variant", Variant.Filled);
        builder.AddComponentParameter(96, "Size", ButtonSize.Large);
        builder.AddComponentParameter(97, "class", "w-100 mb-2");
        // Disabling the button during a request blocks a second submit while the first is still
        // awaiting the service.
        builder.AddComponentParameter(98, "Disabled", IsLoading);
        builder.AddAttribute(99, "ChildContent", (RenderFragment)(content =>
        {
            if (IsLoading)
            {
                content.OpenComponent<RadzenIcon>(100);
                content.AddComponentParameter(101, "Icon", "cached");
                content.AddComponentParameter(102, "class", "spin-animation me-2");
                content.CloseComponent();
                content.AddMarkupContent(103, "\n");
                content.AddMarkupContent(104, "<span>Signing in...</span>");
            }
            else
            {
                content.AddMarkupContent(105, "<span>Sign In</span>");
            }
        }));
        builder.CloseComponent();

        // The YubiKey button is rendered only when the parent enables it. It reuses the username
        // typed into the form.
        if (EnableYubiKey)
        {
            builder.OpenComponent<RadzenButton>(106);
            builder.AddComponentParameter(107, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoginWithYubiKey));
            builder.AddComponentParameter(108, "Variant", Variant.Text);
            builder.AddComponentParameter(109, "Size", ButtonSize.Large);
            builder.AddComponentParameter(110, "class", "w-100 mb-2");
            builder.AddComponentParameter(111, "Disabled", IsLoading);
            builder.AddAttribute(112, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RadzenIcon>(113);
                content.AddComponentParameter(114, "Icon", "key");
                content.AddComponentParameter(115, "class", "me-2");
                content.CloseComponent();
                content.AddContent(116, "Sign in with YubiKey");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// When anonymous login is allowed and no return URL was supplied, the component starts on the
    /// account form rather than the guest view.
    /// </summary>
    protected override void OnInitialized()
    {
        if (AllowAnonymous && string.IsNullOrEmpty(ReturnUrl))
        {
            IsAnonymousMode = false;
        }
    }

    /// <summary>
    /// The IsLoading change becomes visible because Blazor re-renders once the handler first yields
    /// at the await. A second render after the handler completes shows the result or the error.
    /// </summary>
    private async Task HandleLogin()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var result = await AuthService.LoginAsync(
                loginRequest.Username,
                loginRequest.Password,
                loginRequest.RememberMe);

            if (result.Success)
            {
                // The parent callback is awaited before navigation, so the parent can react to the
                // result before the page changes.
                await OnLoginSuccess.InvokeAsync(result);

                // An empty or foreign ReturnUrl falls back to the root. For example, "/account"
                // resolves onto the app's host and is followed, while a URL on another host is
                // not.
                if (!string.IsNullOrEmpty(ReturnUrl) && IsLocalUrl(ReturnUrl))
                {
                    Navigation.NavigateTo(ReturnUrl);
                }
                else
                {
                    Navigation.NavigateTo("/");
                }
            }
            else
            {
                // The service's own message is preferred, and the generic text is used only when
                // it returns none.
                ErrorMessage = result.ErrorMessage ?? "Login failed. Please check your credentials.";
            }
        }
        catch (Exception ex)
        {
            // The user sees generic text, while only the exception message is written to the
            // console.
            ErrorMessage = "An error occurred during login. Please try again.";
            Console.WriteLine($"Login error: {ex.Message}");
        }
        finally
        {
            // IsLoading is reset even after a successful navigation or an exception, so the
            // buttons are never left disabled.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sends only the username, exactly as it stands in loginRequest, to the YubiKey call. The
    /// password and RememberMe are not used.
    /// </summary>
    private async Task LoginWithYubiKey()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var result = await AuthService.LoginWithYubiKeyAsync(loginRequest.Username);

            if (result.Success)
            {
                await OnLoginSuccess.InvokeAsync(result);
                // Only a null ReturnUrl falls back to "/" here. An empty string resolves to the
                // base address, passes IsLocalUrl, and is handed to NavigateTo as is.
                Navigation.NavigateTo(ReturnUrl is not null && IsLocalUrl(ReturnUrl) ? ReturnUrl : "/");
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "YubiKey authentication failed.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the YubiKey call is shown to the user as the feature being
            // unavailable.
            ErrorMessage = "YubiKey authentication is not available.";
            Console.WriteLine($"YubiKey error: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Resolves the URL against the app's base address, so relative paths inherit its scheme, host
    /// and port. It then compares scheme, user info, host and port case-insensitively. A path like
    /// "/a" therefore matches, while an absolute or scheme-relative URL pointing at a different
    /// host or port does not, and a string that cannot be resolved returns false.
    /// </summary>
    private bool IsLocalUrl(string url)
    {
        var baseUri = new Uri(Navigation.BaseUri);
        return Uri.TryCreate(baseUri, url, out var target)
            && string.Equals(
                target.GetLeftPart(UriPartial.Authority),
                baseUri.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Guest sessions go to the root after success and do not use ReturnUrl. Failures stay on the
    /// guest view, where the error alert appears above the two buttons.
    /// </summary>
    private async Task CreateAnonymousSession()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var result = await AuthService.CreateAnonymousSessionAsync();

            if (result.Success)
            {
                await OnLoginSuccess.InvokeAsync(result);
                // The parent callback is awaited first, so it sees the guest result before the
                // page changes.
                Navigation.NavigateTo("/");
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "Could not create guest session.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "An error occurred. Please try again.";
            Console.WriteLine($"Anonymous session error: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
