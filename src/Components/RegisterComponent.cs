/*
 * Builds a Radzen-styled registration form directly with RenderTreeBuilder calls. BuildRenderTree
 * wraps the page in a card, and RenderCardContent places an EditForm bound to registerRequest
 * inside it. The form has three tabs: basic credentials, consent-gated optional details, and
 * privacy preferences. Each tab uses shared helpers that wrap labels, inputs, checkboxes and
 * validation messages in their own render regions. Inputs write straight into registerRequest or
 * into component fields, and IsLoading and ErrorMessage decide what the next render shows. After
 * DataAnnotations validation passes, HandleRegister copies the consent and retention fields into
 * the request's privacy settings and calls the authentication service. On success it raises
 * OnRegisterSuccess and navigates to the root; on failure it shows an alert.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen;
using Radzen.Blazor;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using System.ComponentModel.DataAnnotations;

namespace MelnoLia.Auth.Components;

public class RegisterComponent : ComponentBase
{
    /// <summary>
    /// Awaited with the service result just before navigation to "/". If the parent never sets it,
    /// the default EventCallback has no delegate and the call does nothing.
    /// </summary>
    [Parameter] public EventCallback<AuthenticationResult> OnRegisterSuccess { get; set; }
    
    /// <summary>
    /// Set by dependency injection before OnInitialized runs. The null! initializer only silences
    /// nullable warnings; it is not a real default.
    /// </summary>
    [Inject] private IAuthenticationService AuthService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// This one instance is both the EditForm model, edited live by the inputs, and the object
    /// HandleRegister mutates and sends to RegisterAsync.
    /// </summary>
    private RegisterRequest registerRequest = new();
    /// <summary>
    /// While true, the submit button is disabled and shows a spinning icon with "Creating
    /// account...".
    /// </summary>
    private bool IsLoading;
    /// <summary>
    /// Any non-empty value makes RenderCardContent show a danger alert above the form.
    /// </summary>
    private string? ErrorMessage;
    /// <summary>
    /// Both consent flags live on the component rather than the request. They decide whether the
    /// email and display-name inputs render, and they reach the request only at submit.
    /// </summary>
    private bool ConsentEmail;
    private bool ConsentDisplayName;
    /// <summary>
    /// Holds the selected dropdown value in days. The default of 365 matches the "1 year" option;
    /// -1 ("Keep indefinitely") and any other value of 0 or less become a null expiry in
    /// HandleRegister.
    /// </summary>
    private int DataRetentionDays = 365;
    
    /// <summary>
    /// The dropdown reads entries through the property names "Value" and "Text", so renaming
    /// RetentionOption members breaks the list.
    /// </summary>
    private List<RetentionOption> RetentionOptions = new()
    {
        new() { Value = 30, Text = "30 days" },
        new() { Value = 90, Text = "90 days" },
        new() { Value = 180, Text = "6 months" },
        new() { Value = 365, Text = "1 year" },
        new() { Value = 730, Text = "2 years" },
        new() { Value = -1, Text = "Keep indefinitely" }
    };

    /// <summary>
    /// Emitted as raw markup after the card. spin-animation is applied to the loading icon on the
    /// submit button.
    /// </summary>
    private const string Styles = @"<style>
    .auth-container {
        display: flex;
        justify-content: center;
        align-items: center;
        padding: 1rem;
    }

    .register-card {
        width: 100%;
        max-width: 600px;
    }

    .spin-animation {
        animation: spin 1s linear infinite;
    }

    @keyframes spin {
        from { transform: rotate(0deg); }
        to { transform: rotate(360deg); }
    }
</style>";

    /// <summary>
    /// Gives the request a fresh PrivacySettings before the first render, because
    /// RenderPrivacySettings and HandleRegister dereference it without null checks.
    /// </summary>
    protected override void OnInitialized()
    {
        registerRequest.PrivacySettings = new PrivacySettings();
    }

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer's diff can match frames between renders.
    /// They must not be computed or reused within one builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-container");
        builder.OpenComponent<RadzenCard>(2);
        builder.AddComponentParameter(3, "class", "register-card");
        // Casting the method group to RenderFragment lets RadzenCard render the content later with
        // its own builder, so numbering in RenderCardContent starts again at 0.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderCardContent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(5, Styles);
    }

    private void RenderCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenText>(0);
        builder.AddComponentParameter(1, "TextStyle", TextStyle.H4);
        builder.AddComponentParameter(2, "TagName", TagName.H2);
        builder.AddComponentParameter(3, "class", "mb-4");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Create Account")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenText>(5);
        builder.AddComponentParameter(6, "TextStyle", TextStyle.Body2);
        builder.AddComponentParameter(7, "class", "mb-3");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<RadzenIcon>(0);
            b.AddComponentParameter(1, "Icon", "privacy_tip");
            b.CloseComponent();
            b.AddContent(2, " Privacy-first registration. Only username is required.");
        }));
        builder.CloseComponent();

        // The alert uses sequence numbers 9 to 15, which appear nowhere else. Whether it is
        // present or absent, the frames after it still diff cleanly.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenComponent<RadzenAlert>(9);
            builder.AddComponentParameter(10, "AlertStyle", AlertStyle.Danger);
            builder.AddComponentParameter(11, "ShowIcon", true);
            builder.AddComponentParameter(12, "Variant", Variant.Flat);
            builder.AddComponentParameter(13, "Shade", Shade.Lighter);
            builder.AddComponentParameter(14, "class", "mb-3");
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(b => b.AddContent(0, ErrorMessage)));
            builder.CloseComponent();
        }

        builder.OpenComponent<EditForm>(16);
        builder.AddComponentParameter(17, "Model", registerRequest);
        // OnValidSubmit fires only after the EditContext passes validation. The password-match
        // check in HandleRegister therefore runs only once the DataAnnotations rules already hold.
        builder.AddComponentParameter(18, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleRegister));
        // EditForm supplies its EditContext to this fragment; RenderFormContent accepts it but
        // does not read it.
        builder.AddAttribute(19, "ChildContent", (RenderFragment<EditContext>)RenderFormContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// DataAnnotationsValidator comes first inside the form so it attaches to the EditContext
    /// before any input or ValidationMessage needs it.
    /// </summary>
    private RenderFragment RenderFormContent(EditContext context) => builder =>
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<RadzenTabs>(1);
        // RadzenTabs takes its items through the "Tabs" parameter rather than ChildContent. Each
        // tab body is a method group rendered with its own builder.
        builder.AddAttribute(2, "Tabs", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<RadzenTabsItem>(0);
            tabs.AddComponentParameter(1, "Text", "Basic Info");
            tabs.AddAttribute(2, "ChildContent", (RenderFragment)RenderBasicInfo);
            tabs.CloseComponent();

            tabs.OpenComponent<RadzenTabsItem>(3);
            tabs.AddComponentParameter(4, "Text", "Optional Info");
            tabs.AddAttribute(5, "ChildContent", (RenderFragment)RenderOptionalInfo);
            tabs.CloseComponent();

            tabs.OpenComponent<RadzenTabsItem>(6);
            tabs.AddComponentParameter(7, "Text", "Privacy Settings");
            tabs.AddAttribute(8, "ChildContent", (RenderFragment)RenderPrivacySettings);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mt-4");
        builder.OpenComponent<RadzenButton>(5);
        builder.AddComponentParameter(6, "ButtonType", ButtonType.Submit);
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        builder.AddComponentParameter(8, "Size", ButtonSize.Large);
        builder.AddComponentParameter(9, "class", "w-100 mb-2");
        // Disabling the button while RegisterAsync is pending stops repeated clicks from sending
        // duplicate requests.
        builder.AddComponentParameter(10, "Disabled", IsLoading);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(b =>
        {
            // The early return means only one branch's frames are emitted. The spinner branch uses
            // sequences 0 to 3 and the idle label uses 4, so the two never share a number.
            if (IsLoading)
            {
                b.OpenComponent<RadzenIcon>(0);
                b.AddComponentParameter(1, "Icon", "cached");
                b.AddComponentParameter(2, "class", "spin-animation me-2");
                b.CloseComponent();
                b.AddMarkupContent(3, "<span>Creating account...</span>");
                return;
            }
            b.AddMarkupContent(4, "<span>Create Account</span>");
        }));
        builder.CloseComponent();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "text-center");
        builder.OpenComponent<RadzenLink>(14);
        // This link leaves the form without submitting it.
        builder.AddComponentParameter(15, "Path", "/login");
        builder.AddComponentParameter(16, "Text", "Already have an account? Sign in");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    };

    private void RenderBasicInfo(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        // Each helper receives one caller sequence and opens a region, so the numbers 2, 3 and 4
        // here identify a whole label, input or message.
        AddFieldLabel(builder, 2, "Username", true);
        // The current value, a setter lambda and an expression for the same property are passed
        // together. The expression lets the EditContext and ValidationMessage identify the field;
        // for example, Username errors appear under this input.
        AddTextInput<RadzenTextBox>(builder, 3, "Choose a username", registerRequest.Username,
            value => registerRequest.Username = value, () => registerRequest.Username);
        AddValidationMessage(builder, 4, () => registerRequest.Username);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mb-3");
        AddFieldLabel(builder, 7, "Password", true);
        AddTextInput<RadzenPassword>(builder, 8, "Create a password", registerRequest.Password,
            value => registerRequest.Password = value, () => registerRequest.Password);
        AddValidationMessage(builder, 9, () => registerRequest.Password);
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3");
        AddFieldLabel(builder, 12, "Confirm Password", true);
        AddTextInput<RadzenPassword>(builder, 13, "Confirm your password", registerRequest.ConfirmPassword,
            value => registerRequest.ConfirmPassword = value, () => registerRequest.ConfirmPassword);
        AddValidationMessage(builder, 14, () => registerRequest.ConfirmPassword);
        builder.CloseElement();
    }

    private void RenderOptionalInfo(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenAlert>(0);
        builder.AddComponentParameter(1, "AlertStyle", AlertStyle.Info);
        builder.AddComponentParameter(2, "ShowIcon", true);
        builder.AddComponentParameter(3, "Variant", Variant.Flat);
        builder.AddComponentParameter(4, "Shade", Shade.Lighter);
        builder.AddComponentParameter(5, "class", "mb-3");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<RadzenIcon>(0);
            b.AddComponentParameter(1, "Icon", "info");
            b.CloseComponent();
            b.AddContent(2, " This information is optional and requires your consent.");
        }));
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mb-3");
        // The checkbox Name matches the label's Component parameter, which ties the label text to
        // this checkbox.
        AddCheckBox(builder, 9, "ConsentEmail", ConsentEmail, value => ConsentEmail = value, () => ConsentEmail);
        builder.OpenComponent<RadzenLabel>(10);
        builder.AddComponentParameter(11, "Text", "I consent to provide my email address");
        builder.AddComponentParameter(12, "Component", "ConsentEmail");
        builder.AddComponentParameter(13, "class", "ms-2");
        builder.CloseComponent();
        builder.CloseElement();

        // The email input exists only while the box is ticked. Unticking it hides the field but
        // keeps any typed text in registerRequest.Email until HandleRegister clears it at submit.
        if (ConsentEmail)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "mb-3");
            AddFieldLabel(builder, 16, "Email (Optional)", false);
            AddTextInput<RadzenTextBox>(builder, 17, "your@email.com", registerRequest.Email,
                value => registerRequest.Email = value, () => registerRequest.Email);
            builder.OpenComponent<RadzenText>(18);
            builder.AddComponentParameter(19, "TextStyle", TextStyle.Caption);
            builder.AddComponentParameter(20, "class", "text-muted");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(b =>
                b.AddContent(0, "Used only for account recovery and important notifications")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mb-3");
        AddCheckBox(builder, 24, "ConsentDisplayName", ConsentDisplayName, value => ConsentDisplayName = value, () => ConsentDisplayName);
        builder.OpenComponent<RadzenLabel>(25);
        builder.AddComponentParameter(26, "Text", "I consent to provide a display name");
        builder.AddComponentParameter(27, "Component", "ConsentDisplayName");
        builder.AddComponentParameter(28, "class", "ms-2");
        builder.CloseComponent();
        builder.CloseElement();

        // Same gating as email: a hidden display name keeps its value until HandleRegister sets it
        // to null when consent is off.
        if (ConsentDisplayName)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "mb-3");
            AddFieldLabel(builder, 31, "Display Name (Optional)", false);
            AddTextInput<RadzenTextBox>(builder, 32, "How should we address you?", registerRequest.DisplayName,
                value => registerRequest.DisplayName = value, () => registerRequest.DisplayName);
            builder.CloseElement();
        }
    }

    private void RenderPrivacySettings(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenText>(0);
        builder.AddComponentParameter(1, "TextStyle", TextStyle.H6);
        builder.AddComponentParameter(2, "class", "mb-3");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Your Privacy Preferences")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mb-3");
        // Unlike the consent flags, these two checkboxes bind straight to
        // registerRequest.PrivacySettings. HandleRegister reads them back to build
        // ConsentedFeatures.
        AddCheckBox(builder, 6, "AllowAnalytics", registerRequest.PrivacySettings.AllowAnalytics,
            value => registerRequest.PrivacySettings.AllowAnalytics = value, () => registerRequest.PrivacySettings.AllowAnalytics);
        builder.OpenComponent<RadzenLabel>(7);
        builder.AddComponentParameter(8, "Component", "AllowAnalytics");
        builder.AddComponentParameter(9, "class", "ms-2");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(0, "<strong>Anonymous Analytics</strong><br><small class=\"text-muted\">Help improve the service with anonymous usage data</small>")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "mb-3");
        AddCheckBox(builder, 13, "AllowProfileData", registerRequest.PrivacySettings.AllowProfileData,
            value => registerRequest.PrivacySettings.AllowProfileData = value, () => registerRequest.PrivacySettings.AllowProfileData);
        builder.OpenComponent<RadzenLabel>(14);
        builder.AddComponentParameter(15, "Component", "AllowProfileData");
        builder.AddComponentParameter(16, "class", "ms-2");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(0, "<strong>Profile Customization</strong><br><small class=\"text-muted\">Store preferences and settings for a personalized experience</small>")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "mb-3");
        AddFieldLabel(builder, 20, "Data Retention", false);
        // The dropdown binds to DataRetentionDays, not the request. The day count is turned into
        // an absolute expiry date only when the form is submitted.
        builder.OpenComponent<RadzenDropDown<int>>(21);
        builder.AddComponentParameter(22, "Data", RetentionOptions);
        builder.AddComponentParameter(23, "ValueProperty", "Value");
        builder.AddComponentParameter(24, "TextProperty", "Text");
        builder.AddComponentParameter(25, "class", "w-100");
        builder.AddComponentParameter(26, "Placeholder", "Select data retention period");
        builder.AddComponentParameter(27, "Value", DataRetentionDays);
        builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<int>(this, value => DataRetentionDays = value));
        builder.AddComponentParameter(29, "ValueExpression", (Expression<Func<int>>)(() => DataRetentionDays));
        builder.CloseComponent();
        builder.OpenComponent<RadzenText>(30);
        builder.AddComponentParameter(31, "TextStyle", TextStyle.Caption);
        builder.AddComponentParameter(32, "class", "text-muted");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(b =>
            b.AddContent(0, "Your data will be automatically deleted after this period of inactivity")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a subtitle-style label, adding a red asterisk when required is true. For example,
    /// ("Username", true) produces "Username " followed by the asterisk span, while ("Email
    /// (Optional)", false) produces the text alone.
    /// </summary>
    private static void AddFieldLabel(RenderTreeBuilder builder, int sequence, string text, bool required)
    {
        // The region gives the helper its own sequence space starting at 0, so one helper called
        // from several places never collides with the caller's numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenText>(0);
        builder.AddComponentParameter(1, "TextStyle", TextStyle.Subtitle2);
        builder.AddComponentParameter(2, "TagName", TagName.Auto);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b =>
        {
            if (required)
            {
                b.AddContent(0, text + " ");
                b.AddMarkupContent(1, "<span class=\"text-danger\">*</span>");
            }
            else
            {
                b.AddContent(2, text);
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Generic so one helper can place a RadzenTextBox or a RadzenPassword. Parameters are passed
    /// by name strings, which the compiler does not check against TInput.
    /// </summary>
    private void AddTextInput<TInput>(RenderTreeBuilder builder, int sequence, string placeholder, string? value,
        Action<string> setValue, Expression<Func<string?>> valueExpression) where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TInput>(0);
        builder.AddComponentParameter(1, "Placeholder", placeholder);
        builder.AddComponentParameter(2, "class", "w-100");
        builder.AddComponentParameter(3, "Value", value);
        // Creating the callback with this as receiver makes the component re-render after each
        // edit. That re-render is what makes consent-gated sections appear and disappear.
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows any EditContext validation messages for the field the expression points to. The
    /// expression must name the same property the matching input binds.
    /// </summary>
    private static void AddValidationMessage(RenderTreeBuilder builder, int sequence, Expression<Func<string?>> field)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ValidationMessage<string?>>(0);
        builder.AddComponentParameter(1, "For", field);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Like AddTextInput but for bool values. The name is emitted on the checkbox so a RadzenLabel
    /// with the same Component value attaches to it.
    /// </summary>
    private void AddCheckBox(RenderTreeBuilder builder, int sequence, string name, bool value,
        Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs only after form validation succeeds. It finishes shaping the request from component
    /// state, sends it, and sets ErrorMessage or navigates depending on the outcome.
    /// </summary>
    private async Task HandleRegister()
    {
        // Setting IsLoading and clearing the old error before the first await lets the render at
        // that await show the spinner without a stale alert.
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Validate password match
            if (registerRequest.Password != registerRequest.ConfirmPassword)
            {
                // The mismatch is reported in the top alert rather than under a field, and the
                // request is never sent.
                ErrorMessage = "Passwords do not match.";
                IsLoading = false;
                return;
            }

            // Set privacy settings
            registerRequest.PrivacySettings.AllowEmailCollection = ConsentEmail;
            
            // Clear optional fields if not consented
            if (!ConsentEmail)
            {
                registerRequest.Email = null;
            }
            
            if (!ConsentDisplayName)
            {
                registerRequest.DisplayName = null;
            }

            // Set data retention
            if (DataRetentionDays > 0)
            {
                // For example, choosing 90 sets the expiry to the current UTC time plus 90 days,
                // while choosing "Keep indefinitely" (-1) takes the else branch and stores null.
                registerRequest.PrivacySettings.DataRetentionExpiry = DateTime.UtcNow.AddDays(DataRetentionDays);
            }
            else
            {
                registerRequest.PrivacySettings.DataRetentionExpiry = null;
            }

            // Track consents
            registerRequest.PrivacySettings.ConsentedFeatures = new List<string>();
            
            // The list is replaced on every submit, so a retry after a failure does not pile up
            // duplicates. Entries follow this check order; with email and analytics ticked the
            // list is ["email", "analytics"].
            if (ConsentEmail)
                registerRequest.PrivacySettings.ConsentedFeatures.Add("email");
            
            if (ConsentDisplayName)
                registerRequest.PrivacySettings.ConsentedFeatures.Add("displayName");
            
            if (registerRequest.PrivacySettings.AllowAnalytics)
                registerRequest.PrivacySettings.ConsentedFeatures.Add("analytics");
            
            if (registerRequest.PrivacySettings.AllowProfileData)
                registerRequest.PrivacySettings.ConsentedFeatures.Add("profileData");

            // The whole mutated request is sent, including any cleared optional fields. An
            // exception thrown here falls through to the catch below.
            var result = await AuthService.RegisterAsync(registerRequest);

            if (result.Success)
            {
                // The parent's callback is awaited before navigation, so it can act on the result
                // while this component is still on screen.
                await OnRegisterSuccess.InvokeAsync(result);
                Navigation.NavigateTo("/");
            }
            else
            {
                // The service's own message is preferred. The generic text is used only when the
                // service reports failure with a null message.
                ErrorMessage = result.ErrorMessage ?? "Registration failed. Please try again.";
            }
        }
        catch (Exception ex)
        {
            // The user sees only this generic text; the exception message goes to the console.
            ErrorMessage = "An error occurred during registration. Please try again.";
            Console.WriteLine($"Registration error: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the mismatch return and exceptions, so the button is
            // always re-enabled once the handler ends.
            IsLoading = false;
        }
    }

    /// <summary>
    /// A plain row type for the retention dropdown, where Value is the number of days and Text is
    /// the label shown to the user.
    /// </summary>
    private class RetentionOption
    {
        public int Value { get; set; }
        public string Text { get; set; } = "";
    }
}
