using Microsoft.AspNetCore.Components.Authorization;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Event args for authentication state changes
/// </summary>
public class AuthenticationStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// New authentication state
    /// </summary>
    public AuthenticationState AuthenticationState { get; }

    /// <summary>
    /// User (set on login)
    /// </summary>
    public SilverUser? User { get; set; }

    /// <summary>
    /// User stays null unless the raiser sets it, which the summary ties to login.
    /// </summary>
    public AuthenticationStateChangedEventArgs(AuthenticationState authenticationState)
    {
        AuthenticationState = authenticationState;
    }
}
