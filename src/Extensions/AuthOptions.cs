namespace MelnoLia.Auth.Extensions;

/// <summary>
/// Session lifetimes; Elevated and Administrator sessions have fixed timeouts of their own.
/// </summary>
public class AuthOptions
{
    /// <summary>
    /// Lifetime of Normal sessions.
    /// </summary>
    public TimeSpan SessionTimeout { get; set; } = TimeSpan.FromHours(8);

    /// <summary>
    /// Lifetime of SuperAdministrator sessions.
    /// </summary>
    public TimeSpan SuperAdminSessionTimeout { get; set; } = TimeSpan.FromHours(1);
}
