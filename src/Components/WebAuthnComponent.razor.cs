/*
 * Blazor component that shows the signed-in user's WebAuthn credentials and lets them register a
 * new one, run a test sign-in, rename a key or remove it. OnInitializedAsync calls
 * LoadCredentials, which fills currentUsername and registeredCredentials, and BuildRenderTree
 * draws the card, the table and an optional modal from those fields. Registration and
 * authentication each get options from IWebAuthnService, pass them to a browser-side JavaScript
 * function, deserialize the JSON it returns and hand that back to the service to complete. Rename
 * and remove call the service, then reload the list on success. Every action reports through the
 * shared statusMessage and isError pair, which one dismissible alert renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using System.Text.Json;

namespace MelnoLia.Auth.Components
{
    public class WebAuthnComponent : ComponentBase
    {
        /// <summary>
        /// The injected services are assigned by the framework before any lifecycle method runs, so
        /// the null! initializers only silence nullable warnings.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private IAuthenticationService AuthService { get; set; } = null!;
        [Inject] private IWebAuthnService WebAuthnService { get; set; } = null!;

        /// <summary>
        /// Starts true so the first render, which Blazor performs while OnInitializedAsync is still
        /// awaiting, shows the spinner and not the "no keys" warning.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// An empty string hides the alert. Each action overwrites this message, so only the latest
        /// outcome is shown.
        /// </summary>
        private string statusMessage = "";
        /// <summary>
        /// These two flags disable their buttons and swap in a spinner while a browser ceremony is
        /// in progress, so a second click cannot start an overlapping one.
        /// </summary>
        private bool isRegistering = false;
        private bool isAuthenticating = false;
        private bool isError = false;
        /// <summary>
        /// Stays empty until LoadCredentials finds an authenticated user with a name. Every action
        /// checks it before calling the service.
        /// </summary>
        private string currentUsername = "";
        private List<WebAuthnCredential> registeredCredentials = new();
        private bool showEditNickname = false;
        /// <summary>
        /// The credential whose nickname is being edited. SaveNickname clears it, but the modal's
        /// cancel and close buttons leave it set until the next edit overwrites it.
        /// </summary>
        private WebAuthnCredential? editingCredential;
        private string editingNickname = "";

        /// <summary>
        /// The render tree is built by hand. Sequence numbers are fixed constants so the diff can
        /// match frames across renders. Inside the row loop the same numbers repeat for every row,
        /// so rows are matched by their position in the list.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddMarkupContent(2, "<div class=\"card-header bg-success text-white\"><h5 class=\"mb-0\"><i class=\"bi bi-shield-lock\"></i> WebAuthn / YubiKey Security\r\n        </h5></div>\r\n    ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-body");

            if (isLoading)
            {
                builder.AddMarkupContent(5, "<div class=\"text-center p-4\"><div class=\"spinner-border text-success\" role=\"status\"><span class=\"visually-hidden\">Loading security keys...</span></div></div>");
            }
            else
            {
                builder.AddMarkupContent(6, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle\"></i> WebAuthn provides passwordless authentication using security keys like YubiKey,\r\n                Windows Hello, or your device's built-in authenticator.\r\n            </div>");

                // The key table and the "Test Authentication" button both appear only when at
                // least one credential is loaded. With none, the warning alert is shown instead.
                if (registeredCredentials.Any())
                {
                    builder.AddMarkupContent(7, "<h6>Registered Security Keys</h6>\r\n                ");
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "table-responsive mb-3");
                    builder.OpenElement(10, "table");
                    builder.AddAttribute(11, "class", "table table-sm");
                    builder.AddMarkupContent(12, "<thead><tr><th>Nickname</th>\r\n                                <th>Registered</th>\r\n                                <th>Transport</th>\r\n                                <th>Actions</th></tr></thead>\r\n                        ");
                    builder.OpenElement(13, "tbody");

                    // A C# foreach variable is fresh on each iteration, so each row's edit and
                    // delete lambdas capture that row's own credential.
                    foreach (var credential in registeredCredentials)
                    {
                        builder.OpenElement(14, "tr");

                        builder.OpenElement(15, "td");
                        builder.AddMarkupContent(16, "<i class=\"bi bi-key text-success\"></i>\r\n                                        ");
                        // AddContent HTML-encodes the nickname, unlike the AddMarkupContent calls.
                        // A null nickname shows "Unnamed Key", but an empty string shows an empty
                        // cell.
                        builder.AddContent(17, credential.NickName ?? "Unnamed Key");
                        builder.CloseElement();
                        builder.AddMarkupContent(18, "\r\n                                    ");

                        builder.OpenElement(19, "td");
                        // Formatted as year-month-day with 24-hour hours and minutes. Seconds and
                        // any time-zone marker are dropped.
                        builder.AddContent(20, credential.RegDate.ToString("yyyy-MM-dd HH:mm"));
                        builder.CloseElement();
                        builder.AddMarkupContent(21, "\r\n                                    ");

                        builder.OpenElement(22, "td");
                        if (!string.IsNullOrEmpty(credential.Transport))
                        {
                            // Transport is a comma-separated list, and each entry becomes one
                            // badge. "usb,nfc" gives two badges. Entries are not trimmed, so "usb,
                            // nfc" renders the second badge as " nfc".
                            foreach (var transport in credential.Transport.Split(','))
                            {
                                builder.OpenElement(23, "span");
                                builder.AddAttribute(24, "class", "badge bg-secondary me-1");
                                builder.AddContent(25, transport);
                                builder.CloseElement();
                            }
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(26, "\r\n                                    ");

                        builder.OpenElement(27, "td");
                        builder.OpenElement(28, "button");
                        builder.AddAttribute(29, "class", "btn btn-sm btn-outline-primary");
                        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCredentialNickname(credential)));
                        builder.AddMarkupContent(31, "<i class=\"bi bi-pencil\"></i>");
                        builder.CloseElement();
                        builder.AddMarkupContent(32, "\r\n                                        ");
                        builder.OpenElement(33, "button");
                        builder.AddAttribute(34, "class", "btn btn-sm btn-outline-danger ms-1");
                        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveCredential(credential)));
                        builder.AddMarkupContent(36, "<i class=\"bi bi-trash\"></i>");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(37, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle\"></i> No security keys registered.\r\n                    Register a security key for enhanced account protection.\r\n                </div>");
                }

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "d-flex gap-2 flex-wrap");

                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "class", "btn btn-success");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterWebAuthn));
                // Blazor drops a boolean attribute when its value is false, so the button is
                // disabled only while isRegistering is true.
                builder.AddAttribute(43, "disabled", isRegistering);
                builder.AddMarkupContent(44, "<i class=\"bi bi-plus-circle\"></i>");
                if (isRegistering)
                {
                    builder.AddMarkupContent(45, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>\r\n                        ");
                    builder.AddMarkupContent(46, "<span>Registering...</span>");
                }
                else
                {
                    builder.AddMarkupContent(47, "<span>Register Security Key</span>");
                }
                builder.CloseElement();

                if (registeredCredentials.Any())
                {
                    builder.OpenElement(48, "button");
                    builder.AddAttribute(49, "class", "btn btn-primary");
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AuthenticateWithWebAuthn));
                    builder.AddAttribute(51, "disabled", isAuthenticating);
                    builder.AddMarkupContent(52, "<i class=\"bi bi-shield-check\"></i>");
                    if (isAuthenticating)
                    {
                        builder.AddMarkupContent(53, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\"></span>\r\n                            ");
                        builder.AddMarkupContent(54, "<span>Authenticating...</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(55, "<span>Test Authentication</span>");
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();

                if (!string.IsNullOrEmpty(statusMessage))
                {
                    builder.OpenElement(56, "div");
                    // The alert colour follows isError: red when it is true, green otherwise.
                    builder.AddAttribute(57, "class", $"alert {(isError ? "alert-danger" : "alert-success")} mt-3 alert-dismissible fade show");
                    builder.AddContent(58, statusMessage);
                    builder.AddMarkupContent(59, "\r\n                    ");
                    builder.OpenElement(60, "button");
                    builder.AddAttribute(61, "type", "button");
                    builder.AddAttribute(62, "class", "btn-close");
                    // Dismissing clears only the message. isError keeps its value until the next
                    // action sets it.
                    builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { statusMessage = string.Empty; }));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // These close card-body and the outer card, so the modal below is rendered as a
            // sibling of the card, not inside it.
            builder.CloseElement();
            builder.CloseElement();

            // The modal is driven entirely by showEditNickname, without Bootstrap's JavaScript.
            // "show d-block" makes it visible and the inline rgba background acts as the backdrop.
            if (showEditNickname)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "modal fade show d-block");
                builder.AddAttribute(66, "tabindex", "-1");
                builder.AddAttribute(67, "style", "background-color: rgba(0,0,0,0.5);");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "modal-dialog");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "modal-content");

                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "modal-header");
                builder.AddMarkupContent(74, "<h5 class=\"modal-title\">Edit Security Key Nickname</h5>\r\n                    ");
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                builder.AddAttribute(77, "class", "btn-close");
                // Closing here only hides the modal. The typed nickname is discarded when the next
                // edit reloads editingNickname.
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showEditNickname = false; }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                ");

                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "modal-body");
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "mb-3");
                builder.AddMarkupContent(84, "<label class=\"form-label\">Nickname</label>\r\n                        ");
                builder.OpenElement(85, "input");
                builder.AddAttribute(86, "type", "text");
                builder.AddAttribute(87, "class", "form-control");
                builder.AddAttribute(88, "placeholder", "e.g., YubiKey 5C, Windows Hello");
                // maxlength limits typing in the browser to 50 characters. Nothing in this
                // component checks the length again before saving.
                builder.AddAttribute(89, "maxlength", "50");
                builder.AddAttribute(90, "value", BindConverter.FormatValue(editingNickname));
                // This is a hand-written two-way binding. The binder writes editingNickname on the
                // change event, which fires when the field loses focus, not on every keystroke.
                // Clicking Save moves focus away first, so the value is current when SaveNickname
                // runs.
                builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { editingNickname = value; }, editingNickname));
                // Marks "value" as updated by the browser, so the renderer does not treat the
                // user's typing as a difference to overwrite.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(92, "\r\n                ");

                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "modal-footer");
                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "type", "button");
                builder.AddAttribute(97, "class", "btn btn-secondary");
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showEditNickname = false; }));
                builder.AddContent(99, "Cancel");
                builder.CloseElement();
                builder.AddMarkupContent(100, "\r\n                    ");
                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "type", "button");
                builder.AddAttribute(103, "class", "btn btn-primary");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNickname));
                builder.AddContent(105, "Save");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// The first render happens while this await is pending, and a second render follows once
        /// it completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadCredentials();
        }

        /// <summary>
        /// Fetches the signed-in user's name and credentials. It is called at startup and after
        /// every successful change. registeredCredentials is replaced only when a username is found
        /// and the service call succeeds. On an exception the old list stays, and the error message
        /// replaces any success message set just before the reload.
        /// </summary>
        private async Task LoadCredentials()
        {
            try
            {
                isLoading = true;

                var authState = await AuthService.GetAuthenticationStateAsync();
                // Comparing with == true makes a null anywhere in the chain count as "not
                // authenticated". In that case currentUsername keeps its previous value.
                if (authState?.User?.Identity?.IsAuthenticated == true)
                {
                    // A null Name becomes "", which skips the fetch below and leaves later actions
                    // blocked by their username checks.
                    currentUsername = authState.User.Identity.Name ?? "";

                    if (!string.IsNullOrEmpty(currentUsername))
                    {
                        registeredCredentials = await WebAuthnService.GetUserCredentialsAsync(currentUsername);
                    }
                }
            }
            catch (Exception ex)
            {
                statusMessage = $"Error loading credentials: {ex.Message}";
                isError = true;
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Runs the registration ceremony. The service produces the options, the browser talks to
        /// the authenticator, and the service then verifies and stores the attestation.
        /// </summary>
        private async Task RegisterWebAuthn()
        {
            // This guard returns before the try, so isRegistering is never touched on this path.
            if (string.IsNullOrEmpty(currentUsername))
            {
                statusMessage = "Please log in first";
                isError = true;
                return;
            }

            try
            {
                isRegistering = true;
                isError = false;
                // Because Blazor re-renders at the first await of an async handler, this message
                // and the spinner are visible while the browser prompt is open.
                statusMessage = "Please follow the prompts from your browser and security key...";

                // Both platform and roaming authenticators are requested, a resident
                // (discoverable) key is not required, and user verification is preferred but not
                // mandatory.
                var request = new WebAuthnRegistrationRequest
                {
                    Username = currentUsername,
                    DisplayName = currentUsername,
                    RequireResidentKey = false,
                    UserVerification = "preferred",
                    AuthenticatorSelection = new List<string> { "cross-platform", "platform" }
                };

                var options = await WebAuthnService.BeginRegistrationAsync(request);

                // The identifier is resolved against the browser's window object, and options are
                // serialized to JSON by the JS interop layer. The function must return a JSON
                // string, or "cancelled".
                var responseJson = await JSRuntime.InvokeAsync<string>(
                    "webAuthnRegister", options);

                // Null, an empty string and the literal "cancelled" all take the else branch and
                // show the same failure text.
                if (!string.IsNullOrEmpty(responseJson) && responseJson != "cancelled")
                {
                    // With default options, System.Text.Json matches property names
                    // case-sensitively, so the JavaScript side must emit names that match
                    // WebAuthnRegistrationResponse exactly.
                    var attestationResponse = JsonSerializer.Deserialize<WebAuthnRegistrationResponse>(
                        responseJson);

                    if (attestationResponse != null)
                    {
                        var result = await WebAuthnService.CompleteRegistrationAsync(
                            currentUsername, attestationResponse);

                        if (result.Success)
                        {
                            statusMessage = "Security key registered successfully!";
                            isError = false;
                            // The list is reloaded so the new key shows in the table. The success
                            // message survives unless the reload itself throws.
                            await LoadCredentials();
                        }
                        else
                        {
                            statusMessage = result.ErrorMessage ?? "Registration failed";
                            isError = true;
                        }
                    }
                }
                else
                {
                    statusMessage = "Registration was cancelled or failed";
                    isError = true;
                }
            }
            catch (Exception ex)
            {
                statusMessage = $"Registration error: {ex.Message}";
                isError = true;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the register button is always
                // enabled again.
                isRegistering = false;
            }
        }

        /// <summary>
        /// Same shape as RegisterWebAuthn, used to check that a registered key still works. Nothing
        /// in the component changes on success except the message, and the list is not reloaded.
        /// </summary>
        private async Task AuthenticateWithWebAuthn()
        {
            if (string.IsNullOrEmpty(currentUsername))
            {
                statusMessage = "Please log in first";
                isError = true;
                return;
            }

            try
            {
                isAuthenticating = true;
                isError = false;
                statusMessage = "Please touch your security key...";

                // Create authentication request
                var request = new WebAuthnAuthenticationRequest
                {
                    Username = currentUsername,
                    UserVerification = "preferred"
                };

                // Get options from server
                var options = await WebAuthnService.BeginAuthenticationAsync(request);

                // Call JavaScript to perform WebAuthn authentication
                var responseJson = await JSRuntime.InvokeAsync<string>(
                    "webAuthnAuthenticate", options);

                // The same cancellation rule as registration: null, empty or "cancelled" count as
                // a failed attempt.
                if (!string.IsNullOrEmpty(responseJson) && responseJson != "cancelled")
                {
                    // Parse response
                    var authResponse = JsonSerializer.Deserialize<WebAuthnAuthenticationResponse>(
                        responseJson);

                    if (authResponse != null)
                    {
                        // Complete authentication on server
                        var result = await WebAuthnService.CompleteAuthenticationAsync(authResponse);

                        if (result.Success)
                        {
                            statusMessage = "Authentication successful! Your security key is working properly.";
                            isError = false;
                        }
                        else
                        {
                            statusMessage = result.ErrorMessage ?? "Authentication failed";
                            isError = true;
                        }
                    }
                }
                else
                {
                    statusMessage = "Authentication was cancelled or failed";
                    isError = true;
                }
            }
            catch (Exception ex)
            {
                statusMessage = $"Authentication error: {ex.Message}";
                isError = true;
            }
            finally
            {
                isAuthenticating = false;
            }
        }

        /// <summary>
        /// Copies the nickname into editingNickname, so typing in the modal does not change the
        /// displayed credential until the save succeeds and the list reloads.
        /// </summary>
        private void EditCredentialNickname(WebAuthnCredential credential)
        {
            editingCredential = credential;
            editingNickname = credential.NickName ?? "";
            showEditNickname = true;
        }

        /// <summary>
        /// Sends the edited nickname for editingCredential, then closes the modal. The modal closes
        /// and the selection is cleared whatever the outcome, even when the guard skips the call
        /// without setting any message.
        /// </summary>
        private async Task SaveNickname()
        {
            if (editingCredential != null && !string.IsNullOrEmpty(currentUsername))
            {
                try
                {
                    // The credential is identified by its Id together with the current username.
                    // The service's boolean result decides between the success and failure
                    // messages.
                    var success = await WebAuthnService.UpdateCredentialNicknameAsync(
                        currentUsername, editingCredential.Id, editingNickname);

                    if (success)
                    {
                        statusMessage = "Nickname updated successfully";
                        isError = false;
                        await LoadCredentials();
                    }
                    else
                    {
                        statusMessage = "Failed to update nickname";
                        isError = true;
                    }
                }
                catch (Exception ex)
                {
                    statusMessage = $"Error updating nickname: {ex.Message}";
                    isError = true;
                }
            }

            showEditNickname = false;
            editingCredential = null;
        }

        /// <summary>
        /// Deletes a key as soon as its trash button is clicked, with no confirmation step. With no
        /// username it does nothing and shows no message.
        /// </summary>
        private async Task RemoveCredential(WebAuthnCredential credential)
        {
            if (!string.IsNullOrEmpty(currentUsername))
            {
                try
                {
                    var success = await WebAuthnService.RemoveCredentialAsync(
                        currentUsername, credential.Id);

                    if (success)
                    {
                        statusMessage = "Security key removed successfully";
                        isError = false;
                        // Reloading picks up the service's current list instead of removing the
                        // item locally, so the table matches what the service reports.
                        await LoadCredentials();
                    }
                    else
                    {
                        statusMessage = "Failed to remove security key";
                        isError = true;
                    }
                }
                catch (Exception ex)
                {
                    statusMessage = $"Error removing security key: {ex.Message}";
                    isError = true;
                }
            }
        }
    }
}
