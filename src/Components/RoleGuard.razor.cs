using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using System.Security.Claims;

namespace MelnoLia.Auth.Components;

/// <summary>
/// RoleGuard component that conditionally renders content based on user roles/claims
/// </summary>
public class RoleGuard : ComponentBase
{
    /// <summary>
    /// Content to render if user has required role/claims
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Content to render if user does NOT have required role/claims (optional)
    /// </summary>
    [Parameter] public RenderFragment? UnauthorizedContent { get; set; }

    /// <summary>
    /// Content to render while checking authorization (optional)
    /// </summary>
    [Parameter] public RenderFragment? LoadingContent { get; set; }

    /// <summary>
    /// Required role(s) - comma-separated for multiple roles
    /// Example: "Administrator,Manager"
    /// </summary>
    [Parameter] public string? RequiredRoles { get; set; }

    /// <summary>
    /// Required policy name (shown in the unauthorized message)
    /// Example: "RequireAdministratorRole"
    /// </summary>
    [Parameter] public string? RequiredPolicy { get; set; }

    /// <summary>
    /// If true, user must be authenticated (default: true)
    /// </summary>
    [Parameter] public bool RequireAuthentication { get; set; } = true;

    /// <summary>
    /// How the required roles are matched (default: Any)
    /// </summary>
    [Parameter] public RoleRequirement Requirement { get; set; } = RoleRequirement.Any;

    /// <summary>
    /// Supplied by an enclosing cascading authentication state; when none is present the guard
    /// denies access without reading any user.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? authenticationState { get; set; }

    private bool isAuthorized;
    private bool isChecking = true;
    private bool isAuthenticated;
    private List<string> missingRoles = new();

    /// <summary>
    /// Wraps all output in a cascading bool named "IsAuthorized", so descendants read the result of
    /// the last completed check, which stays false while a check is pending.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<bool>>(0);
        builder.AddComponentParameter(1, "Value", isAuthorized);
        builder.AddComponentParameter(2, "Name", "IsAuthorized");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            // Loading content has priority over everything else, so neither child nor denial
            // content is shown before a check ends.
            if (isChecking)
            {
                if (LoadingContent != null)
                {
                    content.AddContent(4, LoadingContent);
                }
                else
                {
                    // The default spinner is used only when the caller supplies no loading
                    // content.
                    content.AddMarkupContent(5, "<div class=\"text-center p-4\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Checking permissions...</span></div></div>");
                }
                return;
            }

            if (isAuthorized)
            {
                content.AddContent(6, ChildContent);
                return;
            }

            // Custom unauthorized content replaces the whole built-in alert, including the login
            // link.
            if (UnauthorizedContent != null)
            {
                content.AddContent(7, UnauthorizedContent);
                return;
            }

            content.OpenElement(8, "div");
            content.AddAttribute(9, "class", "alert alert-danger");
            content.AddAttribute(10, "role", "alert");
            content.AddMarkupContent(11, "<h4 class=\"alert-heading\"><i class=\"bi bi-shield-exclamation\"></i> Access Denied</h4>");
            content.OpenElement(12, "p");
            content.AddContent(13, GetUnauthorizedMessage());
            content.CloseElement();
            // The login link appears only for anonymous users; a signed-in user who lacks roles
            // sees the message alone.
            if (!isAuthenticated)
            {
                content.AddMarkupContent(14, "<hr>");
                content.AddMarkupContent(15, "<a href=\"/login\" class=\"btn btn-primary\"><i class=\"bi bi-box-arrow-in-right\"></i> Login</a>");
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await CheckAuthorization();
    }

    /// <summary>
    /// Runs on every parameter change, so changing roles or requirement at runtime re-evaluates
    /// access and briefly shows the loading state again.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await CheckAuthorization();
    }

    /// <summary>
    /// Check if user is authorized based on roles
    /// </summary>
    private async Task CheckAuthorization()
    {
        // Marks the guard as checking and renders before awaiting, so the loading content appears
        // while the authentication task is pending.
        isChecking = true;
        StateHasChanged();

        if (authenticationState == null)
        {
            isAuthorized = false;
            isChecking = false;
            return;
        }

        var authState = await authenticationState;
        var user = authState.User;
        // A missing user or identity counts as anonymous rather than throwing.
        isAuthenticated = user?.Identity?.IsAuthenticated ?? false;

        // Check if authentication is required
        if (RequireAuthentication && (!isAuthenticated || user == null))
        {
            isAuthorized = false;
            isChecking = false;
            StateHasChanged();
            return;
        }

        // If no roles or policy specified, user is authorized (authenticated)
        if (string.IsNullOrEmpty(RequiredRoles) && string.IsNullOrEmpty(RequiredPolicy))
        {
            // Reached only when authentication is satisfied or not required, so with no roles and
            // no policy an anonymous user passes only when RequireAuthentication is false.
            isAuthorized = isAuthenticated || !RequireAuthentication;
            isChecking = false;
            StateHasChanged();
            return;
        }

        // Check roles if specified
        if (!string.IsNullOrEmpty(RequiredRoles) && user != null)
        {
            // Splits "Administrator, Manager" into "Administrator" and "Manager"; a trailing comma
            // yields an empty role name, which IsInRole is asked about like any other.
            var requiredRolesList = RequiredRoles.Split(',')
                .Select(r => r.Trim())
                .ToList();

            // Cleared on each check so roles missing from an earlier parameter set do not reappear
            // in the message.
            missingRoles.Clear();

            switch (Requirement)
            {
                case RoleRequirement.All:
                    // User must have ALL specified roles
                    foreach (var role in requiredRolesList)
                    {
                        if (!user.IsInRole(role))
                        {
                            missingRoles.Add(role);
                        }
                    }
                    isAuthorized = missingRoles.Count == 0;
                    break;

                case RoleRequirement.Any:
                default:
                    // User must have AT LEAST ONE of the specified roles
                    isAuthorized = requiredRolesList.Any(role => user.IsInRole(role));
                    // Under Any, every listed role is reported as missing, since holding any one
                    // of them would be enough.
                    if (!isAuthorized)
                    {
                        missingRoles.AddRange(requiredRolesList);
                    }
                    break;
            }
        }
        else
        {
            // No role requirement, just authentication
            isAuthorized = true;
        }

        // A policy name with no roles reaches the else branch and is authorized; the policy is
        // only quoted in the denial message.
        isChecking = false;
        StateHasChanged();
    }

    /// <summary>
    /// Get appropriate unauthorized message
    /// </summary>
    private string GetUnauthorizedMessage()
    {
        if (!isAuthenticated)
        {
            return "You must be logged in to access this content.";
        }

        // Missing roles take priority over the policy text, so the policy is named only when no
        // role check failed.
        if (missingRoles.Any())
        {
            var requirement = Requirement == RoleRequirement.All ? "all of" : "one of";
            return $"You need {requirement} the following roles: {string.Join(", ", missingRoles)}";
        }

        if (!string.IsNullOrEmpty(RequiredPolicy))
        {
            return $"You do not have permission to access this content. Required policy: {RequiredPolicy}";
        }

        return "You are not authorized to access this content.";
    }

    /// <summary>
    /// Role requirement logic
    /// </summary>
    public enum RoleRequirement
    {
        /// <summary>
        /// User must have at least one of the specified roles (OR logic)
        /// </summary>
        Any,

        /// <summary>
        /// User must have all of the specified roles (AND logic)
        /// </summary>
        All
    }
}
