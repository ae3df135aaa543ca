/*
 * Sends the browser to the login page with a full page load when the component initializes, adding
 * the escaped ReturnUrl as a query parameter if one is given.
 */
using Microsoft.AspNetCore.Components;

namespace MelnoLia.Auth.Components;

/// <summary>
/// Component that redirects to the login page
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Parameter] public string ReturnUrl { get; set; } = string.Empty;
    [Parameter] public string LoginPath { get; set; } = "/auth/login";

    protected override void OnInitialized()
    {
        var redirectTo = LoginPath;
        if (!string.IsNullOrEmpty(ReturnUrl))
        {
            // For example, "/account?tab=1" becomes "/auth/login?returnUrl=%2Faccount%3Ftab%3D1".
            redirectTo += $"?returnUrl={Uri.EscapeDataString(ReturnUrl)}";
        }

        Navigation.NavigateTo(redirectTo, forceLoad: true);
    }
}
