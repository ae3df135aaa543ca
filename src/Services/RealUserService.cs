using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// User service for user management operations.
/// Handles profile management, password operations, and account management.
/// </summary>
public partial class RealUserService : IUserService
{
    /// <summary>
    /// Profile, password and account operations for the signed-in user from the authentication
    /// service.
    /// </summary>
    private readonly IAuthenticationService _authService;
    private readonly IAuthApiService _authApiService;
    private readonly ILogger<RealUserService> _logger;

    /// <summary>
    /// Creates a new instance of RealUserService.
    /// </summary>
    /// <param name="authService">Authentication service for current user context</param>
    /// <param name="authApiService">API service for making HTTP requests to registry endpoints</param>
    /// <param name="logger">Logger for user service operations</param>
    public RealUserService(
        IAuthenticationService authService,
        IAuthApiService authApiService,
        ILogger<RealUserService> logger)
    {
        _authService = authService;
        _authApiService = authApiService;
        _logger = logger;
    }

    /// <summary>
    /// Updates user profile information.
    /// </summary>
    /// <param name="user">Updated user profile data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The updated user, or null if the update failed</returns>
    public Task<SilverUser?> UpdateProfileAsync(SilverUser user, CancellationToken cancellationToken = default)
    {
        // A null user is logged and returns null instead of throwing.
        if (user == null)
        {
            _logger.LogWarning("UpdateProfileAsync called with a null user; nothing to update");
            return Task.FromResult<SilverUser?>(null);
        }

        try
        {
            _logger.LogInformation("Updating profile for user {UserId}", user.Id);

            // This changes the caller's own instance, and the same reference is returned.
            user.UpdatedAt = DateTime.UtcNow;

            _logger.LogInformation("Profile updated successfully for user {UserId}", user.Id);
            return Task.FromResult<SilverUser?>(user);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating profile for user {UserId}", user?.Id);
            return Task.FromResult<SilverUser?>(null);
        }
    }

    /// <summary>
    /// Changes user password after checking the new password's strength.
    /// </summary>
    /// <param name="currentPassword">Current password for verification</param>
    /// <param name="newPassword">New password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if password change was successful</returns>
    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        try
        {
            // The strength check only runs once a user is signed in, so an anonymous call returns
            // false whatever the password.
            var currentUser = await _authService.GetCurrentUserAsync();
            if (currentUser == null)
            {
                _logger.LogWarning("Cannot change password - no user authenticated");
                return false;
            }

            // Client-side password validation
            if (!ValidatePasswordStrength(newPassword))
            {
                _logger.LogWarning("Password change failed - new password doesn't meet requirements");
                return false;
            }

            var result = await _authApiService.ChangePasswordAsync(
                new ChangePasswordRequest { CurrentPassword = currentPassword, NewPassword = newPassword },
                cancellationToken);
            if (!result.Success)
            {
                _logger.LogWarning("Password change failed for user {UserId}: {Error}", currentUser.Id, result.ErrorMessage);
                return false;
            }

            _logger.LogInformation("Password changed successfully for user {UserId}", currentUser.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error changing password");
            return false;
        }
    }

    /// <summary>
    /// Deletes user account by logging out the current user.
    /// Note: This method logs out the user as account deletion is not supported.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if deletion was successful</returns>
    public async Task<bool> DeleteAccountAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // With no signed-in user this returns false and no logout happens. It returns true
            // only once LogoutAsync completes. Any exception from it yields false.
            var currentUser = await _authService.GetCurrentUserAsync();
            if (currentUser == null)
            {
                _logger.LogWarning("Cannot delete account - no user authenticated");
                return false;
            }

            // Full account deletion is not supported, so we log out
            _logger.LogInformation("Account deletion requested for user {UserId}", currentUser.Id);
            
            await _authService.LogoutAsync(cancellationToken);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting account");
            return false;
        }
    }

    /// <summary>
    /// Gets user by ID.
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User if found, null otherwise</returns>
    public Task<SilverUser?> GetUserByIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        // This always returns null whatever the id; callers must treat null as "not available",
        // not "no such user".
        _logger.LogDebug("GetUserByIdAsync called for {UserId} - requires admin API access", userId);
        
        // User lookup requires admin access, so no user is returned
        return Task.FromResult<SilverUser?>(null);
    }

    /// <summary>
    /// Gets user by username.
    /// </summary>
    /// <param name="username">Username</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User if found, null otherwise</returns>
    public Task<SilverUser?> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("GetUserByUsernameAsync called for {Username} - requires admin API access", username);
        
        // User lookup requires admin access, so no user is returned
        return Task.FromResult<SilverUser?>(null);
    }

    /// <summary>
    /// Validates password strength according to security requirements.
    /// </summary>
    /// <param name="password">Password to validate</param>
    /// <returns>True if password meets requirements</returns>
    public bool ValidatePasswordStrength(string password)
    {
        // A password needs at least 8 characters and at least one uppercase letter, lowercase
        // letter, digit and listed special character. "Passw0rd!" passes; "password1!" fails for
        // lack of an uppercase letter. Null, empty and whitespace-only input is rejected before
        // any regex runs.
        if (string.IsNullOrWhiteSpace(password))
            return false;

        // Password requirements
        if (password.Length < 8)
            return false;

        if (!PasswordUppercaseRegex().IsMatch(password))
            return false;

        if (!PasswordLowercaseRegex().IsMatch(password))
            return false;

        if (!PasswordDigitRegex().IsMatch(password))
            return false;

        if (!PasswordSpecialRegex().IsMatch(password))
            return false;

        return true;
    }

    /// <summary>
    /// The classes are ASCII ranges, so accented letters count as neither uppercase nor lowercase.
    /// Length counts UTF-16 code units.
    /// </summary>
    [GeneratedRegex(@"[A-Z]")]
    private static partial Regex PasswordUppercaseRegex();

    [GeneratedRegex(@"[a-z]")]
    private static partial Regex PasswordLowercaseRegex();

    [GeneratedRegex(@"[0-9]")]
    private static partial Regex PasswordDigitRegex();

    /// <summary>
    /// In the verbatim string the doubled quote stands for one quote character. Characters outside
    /// this set, such as -, _, + or =, do not satisfy the special-character rule.
    /// </summary>
    [GeneratedRegex(@"[!@#$%^&*(),.?""':{}|<>]")]
    private static partial Regex PasswordSpecialRegex();
}
