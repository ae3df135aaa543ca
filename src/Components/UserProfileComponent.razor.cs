/*
 * Shows and edits the signed-in user's profile as a Blazor component whose render tree is built by
 * hand instead of from Razor markup. OnInitializedAsync loads the user through the authentication
 * service and copies its nullable fields into profileModel, which the profile EditForm binds to. A
 * valid submit copies the model back onto the user and sends it to the user service. When
 * showChangePassword is set, a modal-style dialog appears with its own EditForm over
 * passwordModel, and its valid submit calls the password change service. The private flags and the
 * two status strings are shared between the handlers and the render methods, and they decide which
 * parts each render shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MelnoLia.Auth.Components;

/// <summary>
/// Derives from ComponentBase directly and overrides BuildRenderTree, so every sequence number
/// below is written by hand; within one frame each call site needs its own fixed number, which is
/// why the helpers that run more than once open a region.
/// </summary>
public class UserProfileComponent : ComponentBase
{
    /// <summary>
    /// Both services are set by the framework's property injection before OnInitializedAsync runs;
    /// default! only silences the nullable warning.
    /// </summary>
    [Inject] private IAuthenticationService AuthService { get; set; } = default!;
    [Inject] private IUserService UserService { get; set; } = default!;

    /// <summary>
    /// Stays null until LoadUserProfile finishes, and stays null if the service returns none or
    /// throws; BuildRenderTree then shows the warning instead of the form.
    /// </summary>
    private SilverUser? user;
    /// <summary>
    /// Holds the editable copy of the user's fields; it is replaced rather than edited on load and
    /// on Reset, so the EditForm receives a new Model object and builds a new EditContext for it.
    /// </summary>
    private ProfileUpdateModel profileModel = new();
    /// <summary>
    /// Replaced with a blank instance each time the dialog opens, so values and validation state
    /// from an earlier attempt don't carry over.
    /// </summary>
    private PasswordChangeModel passwordModel = new();

    /// <summary>
    /// Starts true so the first render, which happens while GetCurrentUserAsync is still awaited,
    /// shows the spinner rather than the 'No user profile' warning.
    /// </summary>
    private bool isLoading = true;
    private bool isSaving;
    private bool isError;
    private bool showChangePassword;
    private bool isChangingPassword;
    private bool passwordIsError;
    /// <summary>
    /// An empty string hides the alert and isError picks its red or green style; the password
    /// dialog keeps its own pair so the two messages never overwrite each other.
    /// </summary>
    private string statusMessage = "";
    private string passwordStatusMessage = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, "<div class=\"card-header bg-primary text-white\"><h5 class=\"mb-0\"><i class=\"bi bi-person-circle\"></i> User Profile</h5></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");

        if (isLoading)
        {
            builder.AddMarkupContent(5, "<div class=\"text-center p-4\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading profile...</span></div></div>");
        }
        else if (user != null)
        {
            // EditForm's ChildContent is a RenderFragment<EditContext>; the lambda ignores the
            // context and returns the method group RenderProfileFields as a plain RenderFragment,
            // which EditForm renders in its own frame, so that method's sequence numbers start
            // again at 0.
            RenderFragment<EditContext> profileFields = context => RenderProfileFields;

            builder.OpenComponent<EditForm>(6);
            builder.AddComponentParameter(7, "Model", profileModel);
            // Runs only after DataAnnotationsValidator finds no errors on profileModel; an invalid
            // submit just shows the validation messages.
            builder.AddComponentParameter(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleProfileUpdate));
            builder.AddComponentParameter(9, "ChildContent", profileFields);
            builder.CloseComponent();

            builder.AddMarkupContent(10, "<hr class=\"my-4\">");
            builder.AddMarkupContent(11, "<h6 class=\"text-danger\">Danger Zone</h6>");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "d-flex gap-2 mt-3");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn btn-warning");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowChangePassword));
            builder.AddMarkupContent(17, "<i class=\"bi bi-key\"></i> Change Password");
            builder.CloseElement();

            // Anonymous users get only the password button in this row.
            if (!user.IsAnonymous)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "btn btn-danger");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeleteAccount));
                builder.AddMarkupContent(21, "<i class=\"bi bi-trash\"></i> Delete Account");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(22, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle\"></i> No user profile available</div>");
        }

        builder.CloseElement();
        builder.CloseElement();

        // The dialog is emitted after both card divs are closed, as a sibling of the card; region
        // 23 lets RenderChangePasswordDialog reuse sequence numbers 0 to 20 without clashing with
        // the numbers used above.
        if (showChangePassword)
        {
            builder.OpenRegion(23);
            RenderChangePasswordDialog(builder);
            builder.CloseRegion();
        }
    }

    private void RenderProfileFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "mb-3");
        builder.AddMarkupContent(3, "<label class=\"form-label\">Username</label>");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "text");
        builder.AddAttribute(6, "class", "form-control");
        // The null-forgiving operator relies on this fragment being handed to EditForm only from
        // the branch where user is not null.
        builder.AddAttribute(7, "value", user!.Username);
        // Given no value, the attribute is added as true, so the box is always disabled; the
        // username has no field in profileModel and is never sent back through it.
        builder.AddAttribute(8, "disabled");
        builder.CloseElement();
        builder.AddMarkupContent(9, "<small class=\"text-muted\">Username cannot be changed</small>");
        builder.CloseElement();

        // AddField opens region 10 for its label, input and message, and numbering restarts at 0
        // inside it; that is what lets the same helper run again at 27 and 28 without duplicate
        // sequence numbers.
        AddField<InputText>(builder, 10, "Display Name",
            new() { ["class"] = "form-control", ["placeholder"] = "Enter display name (optional)" },
            profileModel.DisplayName, value => profileModel.DisplayName = value, () => profileModel.DisplayName);

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "mb-3");
        builder.AddMarkupContent(13, "<label class=\"form-label\">Email Address</label>");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "input-group");
        // Built with AddInput instead of AddField because the input sits inside an input group
        // next to the toggle button. The disabled entry is a bool: true renders the attribute and
        // false leaves it out, so the box is editable only while AllowEmailCollection is true.
        AddInput<InputText>(builder, 16,
            new() { ["class"] = "form-control", ["placeholder"] = "Enter email (optional)", ["disabled"] = !user.Privacy.AllowEmailCollection },
            profileModel.Email, value => profileModel.Email = value, () => profileModel.Email);
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "btn btn-outline-secondary");
        // Toggling changes only the in-memory user; the new privacy setting goes out only when a
        // later save passes the whole user to UpdateProfileAsync.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEmailCollection));
        if (user.Privacy.AllowEmailCollection)
        {
            builder.AddMarkupContent(21, "<i class=\"bi bi-eye-slash\"></i>");
            builder.AddContent(22, "Disable");
        }
        else
        {
            builder.AddMarkupContent(23, "<i class=\"bi bi-eye\"></i>");
            builder.AddContent(24, "Enable");
        }
        builder.CloseElement();
        builder.CloseElement();
        if (!user.Privacy.AllowEmailCollection)
        {
            builder.AddMarkupContent(25, "<small class=\"text-muted\">Email collection is disabled for privacy</small>");
        }
        // Added after the input group closes, so the message appears below the group rather than
        // inside it.
        AddValidationMessage(builder, 26, () => profileModel.Email);
        builder.CloseElement();

        AddField<InputText>(builder, 27, "Phone Number",
            new() { ["class"] = "form-control", ["placeholder"] = "Enter phone number (optional)" },
            profileModel.PhoneNumber, value => profileModel.PhoneNumber = value, () => profileModel.PhoneNumber);

        AddField<InputTextArea>(builder, 28, "Bio",
            new() { ["class"] = "form-control", ["rows"] = "3", ["placeholder"] = "Tell us about yourself (optional)" },
            profileModel.Bio, value => profileModel.Bio = value, () => profileModel.Bio);

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "mb-3");
        builder.AddMarkupContent(31, "<label class=\"form-label\">Account Type</label>");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "form-control-plaintext");
        if (user.IsAnonymous)
        {
            builder.AddMarkupContent(34, "<span class=\"badge bg-secondary\">Anonymous</span>");
        }
        else
        {
            builder.AddMarkupContent(35, "<span class=\"badge bg-success\">Registered</span>");
        }
        // A null Roles collection yields false through the ?? operator instead of throwing.
        if (user.Roles?.Contains("Admin") ?? false)
        {
            builder.AddMarkupContent(36, "<span class=\"badge bg-danger ms-1\">Admin</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "mb-3");
        builder.AddMarkupContent(39, "<label class=\"form-label\">Member Since</label>");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "form-control-plaintext");
        // Formats with the current culture: full month name, two-digit day and four-digit year.
        builder.AddContent(42, user.CreatedAt.ToString("MMMM dd, yyyy"));
        builder.CloseElement();
        builder.CloseElement();

        // The alert sits inside the EditForm just above the buttons; its close button clears
        // statusMessage, and the EventCallback re-renders so the alert disappears.
        if (!string.IsNullOrEmpty(statusMessage))
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", $"alert {(isError ? "alert-danger" : "alert-success")} alert-dismissible fade show");
            builder.AddAttribute(45, "role", "alert");
            builder.AddContent(46, statusMessage);
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "btn-close");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => statusMessage = string.Empty));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "d-flex gap-2");

        builder.OpenElement(53, "button");
        // As a submit button inside the EditForm it triggers validation and, if that passes,
        // HandleProfileUpdate.
        builder.AddAttribute(54, "type", "submit");
        builder.AddAttribute(55, "class", "btn btn-primary");
        // Disabled while a save is running, so a second click can't start another
        // UpdateProfileAsync call.
        builder.AddAttribute(56, "disabled", isSaving);
        if (isSaving)
        {
            builder.AddMarkupContent(57, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></span>");
        }
        builder.AddMarkupContent(58, "<i class=\"bi bi-save\"></i> Save Changes");
        builder.CloseElement();

        builder.OpenElement(59, "button");
        // Type button keeps Reset from submitting the form.
        builder.AddAttribute(60, "type", "button");
        builder.AddAttribute(61, "class", "btn btn-outline-secondary");
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
        builder.AddMarkupContent(63, "<i class=\"bi bi-arrow-counterclockwise\"></i> Reset");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderChangePasswordDialog(RenderTreeBuilder builder)
    {
        RenderFragment<EditContext> passwordFields = context => RenderPasswordFields;

        builder.OpenElement(0, "div");
        // Shows the modal with Bootstrap classes alone, 'show d-block' plus an inline
        // half-transparent backdrop, so no script is involved; closing it only means setting
        // showChangePassword to false and rendering again.
        builder.AddAttribute(1, "class", "modal fade show d-block");
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5);");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddMarkupContent(10, "<h5 class=\"modal-title\">Change Password</h5>");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn-close");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showChangePassword = false));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-body");
        // A second EditForm with its own model, so password validation never blocks or mixes with
        // the profile form's validation.
        builder.OpenComponent<EditForm>(17);
        builder.AddComponentParameter(18, "Model", passwordModel);
        builder.AddComponentParameter(19, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleChangePassword));
        builder.AddComponentParameter(20, "ChildContent", passwordFields);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPasswordFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        AddField<InputText>(builder, 1, "Current Password",
            new() { ["type"] = "password", ["class"] = "form-control" },
            passwordModel.CurrentPassword, value => passwordModel.CurrentPassword = value, () => passwordModel.CurrentPassword);

        AddField<InputText>(builder, 2, "New Password",
            new() { ["type"] = "password", ["class"] = "form-control" },
            passwordModel.NewPassword, value => passwordModel.NewPassword = value, () => passwordModel.NewPassword);

        AddField<InputText>(builder, 3, "Confirm New Password",
            new() { ["type"] = "password", ["class"] = "form-control" },
            passwordModel.ConfirmPassword, value => passwordModel.ConfirmPassword = value, () => passwordModel.ConfirmPassword);

        // On success this message stays up for the delay in HandleChangePassword before the dialog
        // closes; on failure it stays until the next attempt or reopening.
        if (!string.IsNullOrEmpty(passwordStatusMessage))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", $"alert {(passwordIsError ? "alert-danger" : "alert-success")}");
            builder.AddContent(6, passwordStatusMessage);
            builder.CloseElement();
        }

        // The footer is placed inside the form's child content, so its submit button belongs to
        // the password EditForm.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-footer");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "btn btn-secondary");
        // Cancel only hides the dialog; the typed values are discarded when ShowChangePassword
        // next replaces passwordModel.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showChangePassword = false));
        builder.AddContent(13, "Cancel");
        builder.CloseElement();

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "submit");
        builder.AddAttribute(16, "class", "btn btn-primary");
        builder.AddAttribute(17, "disabled", isChangingPassword);
        if (isChangingPassword)
        {
            builder.AddMarkupContent(18, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></span>");
        }
        builder.AddContent(19, "Change Password");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits the standard labelled field: a div with a label, the input component and its
    /// validation message, all inside one region opened at the caller's sequence number.
    /// </summary>
    private void AddField<TInput>(RenderTreeBuilder builder, int sequence, string label,
        Dictionary<string, object?> attributes, string value, Action<string> setValue,
        Expression<Func<string>> valueExpression) where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        AddInput<TInput>(builder, 5, attributes, value, setValue, valueExpression);
        AddValidationMessage(builder, 6, valueExpression);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddInput<TInput>(RenderTreeBuilder builder, int sequence,
        Dictionary<string, object?> attributes, string value, Action<string> setValue,
        Expression<Func<string>> valueExpression) where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TInput>(0);
        // The dictionary's entries land in the input component's AdditionalAttributes, which it
        // renders on its element.
        builder.AddMultipleAttributes(1, attributes);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The For expression must name the same model property as the input's ValueExpression,
    /// otherwise the message looks up a different field and shows nothing.
    /// </summary>
    private static void AddValidationMessage(RenderTreeBuilder builder, int sequence, Expression<Func<string>> field)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ValidationMessage<string>>(0);
        builder.AddComponentParameter(1, "For", field);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadUserProfile();
    }

    private async Task LoadUserProfile()
    {
        isLoading = true;
        try
        {
            user = await AuthService.GetCurrentUserAsync();
            if (user != null)
            {
                // The model uses non-null strings, so missing values become empty strings, which
                // the model's optional rules accept.
                profileModel = new ProfileUpdateModel
                {
                    DisplayName = user.DisplayName ?? "",
                    Email = user.Email ?? "",
                    PhoneNumber = user.PhoneNumber ?? "",
                    Bio = user.Bio ?? ""
                };
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error loading profile: {ex.Message}";
            isError = true;
        }
        finally
        {
            // Clears the spinner whether loading succeeded, returned null or threw.
            isLoading = false;
        }
    }

    private async Task HandleProfileUpdate()
    {
        // Without a loaded user there is nothing to copy the fields onto.
        if (user == null) return;

        isSaving = true;
        // Clears an earlier message so only this attempt's result is shown.
        statusMessage = "";

        try
        {
            // The fields are written onto the existing user object, so the service receives it
            // with its privacy settings and other properties as loaded.
            user.DisplayName = profileModel.DisplayName;
            user.Email = profileModel.Email;
            user.PhoneNumber = profileModel.PhoneNumber;
            user.Bio = profileModel.Bio;
            user.UpdatedAt = DateTime.UtcNow;

            var updatedUser = await UserService.UpdateProfileAsync(user);
            if (updatedUser != null)
            {
                // The returned user replaces the local one; profileModel is kept, so the fields
                // still show what was submitted.
                user = updatedUser;
                statusMessage = "Profile updated successfully!";
                isError = false;
            }
            else
            {
                // A null result counts as failure even though no exception was thrown.
                statusMessage = "Failed to update profile";
                isError = true;
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error updating profile: {ex.Message}";
            isError = true;
        }
        finally
        {
            // Re-enables the save button on every outcome.
            isSaving = false;
        }
    }

    private void ToggleEmailCollection()
    {
        if (user != null)
        {
            // Flips the flag on the loaded user; only turning it off has further effects below.
            user.Privacy.AllowEmailCollection = !user.Privacy.AllowEmailCollection;
            
            if (!user.Privacy.AllowEmailCollection)
            {
                // Clear email if disabling collection
                profileModel.Email = "";
                // Null rather than empty on the user, which LoadUserProfile and ResetForm turn
                // back into an empty string with ?? "".
                user.Email = null;
            }
        }
    }

    private void ResetForm()
    {
        if (user != null)
        {
            // Rebuilds the model from the user as it stands now, which after a successful save is
            // the copy the service returned.
            profileModel = new ProfileUpdateModel
            {
                DisplayName = user.DisplayName ?? "",
                Email = user.Email ?? "",
                PhoneNumber = user.PhoneNumber ?? "",
                Bio = user.Bio ?? ""
            };
        }
        // The status message is cleared even when no user is loaded.
        statusMessage = "";
    }

    private void ShowChangePassword()
    {
        showChangePassword = true;
        passwordModel = new PasswordChangeModel();
        passwordStatusMessage = "";
    }

    private async Task HandleChangePassword()
    {
        // Disables the submit button and clears any earlier message from this dialog.
        isChangingPassword = true;
        passwordStatusMessage = "";

        try
        {
            // Only the current and new passwords go to the service; ConfirmPassword was already
            // checked by the Compare rule before this handler could run.
            var success = await UserService.ChangePasswordAsync(
                passwordModel.CurrentPassword, 
                passwordModel.NewPassword);

            if (success)
            {
                passwordStatusMessage = "Password changed successfully!";
                passwordIsError = false;
                // The delay keeps the success message visible for 1.5 seconds before the dialog
                // closes. isChangingPassword is still true during the wait, so the button stays
                // disabled. The handler renders by itself only at its first await and at its end,
                // so the message is rendered here before the wait.
                StateHasChanged();
                await Task.Delay(1500);
                // The dialog closes only after the delay; finally then clears isChangingPassword,
                // and the render at the handler's end removes the dialog.
                showChangePassword = false;
            }
            else
            {
                // On failure the dialog stays open with the message and the entered values.
                passwordStatusMessage = "Failed to change password. Please check your current password.";
                passwordIsError = true;
            }
        }
        catch (Exception ex)
        {
            passwordStatusMessage = $"Error: {ex.Message}";
            passwordIsError = true;
        }
        finally
        {
            isChangingPassword = false;
        }
    }

    private void ShowDeleteAccount()
    {
        statusMessage = "Account deletion not yet implemented";
        isError = true;
    }

    // Model classes for forms
    private class ProfileUpdateModel
    {
        /// <summary>
        /// No Required attribute, so an empty name passes; only more than 100 characters fails.
        /// </summary>
        [StringLength(100)]
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// The field is optional: an empty value passes, unlike with [EmailAddress]; otherwise one
        /// '@' with text on both sides is required.
        /// </summary>
        [RegularExpression("^[^@]+@[^@]+$", ErrorMessage = "The Email field is not a valid e-mail address.")]
        [StringLength(254)]
        public string Email { get; set; } = "";

        /// <summary>
        /// Optional as well: empty passes, otherwise digits with spaces, dots, dashes, brackets and
        /// a leading '+'.
        /// </summary>
        [RegularExpression(@"^\+?[\s\-\.\(\)]*\d[\d\s\-\.\(\)]*$", ErrorMessage = "The PhoneNumber field is not a valid phone number.")]
        [StringLength(20)]
        public string PhoneNumber { get; set; } = "";

        /// <summary>
        /// Bio may be empty; more than 500 characters fails.
        /// </summary>
        [StringLength(500)]
        public string Bio { get; set; } = "";
    }

    private class PasswordChangeModel
    {
        /// <summary>
        /// Required rejects empty and whitespace-only strings, so the initial empty value fails
        /// until something is typed.
        /// </summary>
        [Required]
        public string CurrentPassword { get; set; } = "";

        /// <summary>
        /// Must be 8 to 100 characters: 7 characters fails the minimum, 101 fails the maximum, and
        /// an empty value fails Required.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 8)]
        public string NewPassword { get; set; } = "";

        /// <summary>
        /// Compare checks against NewPassword on the same model; on a mismatch the error is
        /// attached to ConfirmPassword, so its field shows the message.
        /// </summary>
        [Required]
        [Compare(nameof(NewPassword))]
        public string ConfirmPassword { get; set; } = "";
    }
}
