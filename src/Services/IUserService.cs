using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service for user management operations
/// </summary>
public interface IUserService
{
    /// <summary>
    /// Updates user profile
    /// </summary>
    /// <param name="user">Updated user information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated user</returns>
    Task<SilverUser> UpdateProfileAsync(SilverUser user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes user password
    /// </summary>
    /// <param name="currentPassword">Current password</param>
    /// <param name="newPassword">New password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if password changed successfully</returns>
    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes user account
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if account deleted successfully</returns>
    Task<bool> DeleteAccountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user by ID
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User or null</returns>
    Task<SilverUser?> GetUserByIdAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user by username
    /// </summary>
    /// <param name="username">Username</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User or null</returns>
    Task<SilverUser?> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates password strength
    /// </summary>
    /// <param name="password">Password to validate</param>
    /// <returns>True if password meets requirements</returns>
    bool ValidatePasswordStrength(string password);
}
