using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service for user API operations
/// </summary>
public interface IUserApiService
{
    /// <summary>
    /// Gets user profile
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User profile</returns>
    Task<ApiResponse<SilverUser>> GetProfileAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user profile
    /// </summary>
    /// <param name="user">Updated user information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated user</returns>
    Task<ApiResponse<SilverUser>> UpdateProfileAsync(SilverUser user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates privacy settings
    /// </summary>
    /// <param name="privacySettings">Updated privacy settings</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated privacy settings</returns>
    Task<ApiResponse<PrivacySettings>> UpdatePrivacySettingsAsync(PrivacySettings privacySettings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports user data
    /// </summary>
    /// <param name="format">Export format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Exported data</returns>
    Task<ApiResponse<byte[]>> ExportUserDataAsync(string format = "json", CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes user account
    /// </summary>
    /// <param name="confirmationToken">Confirmation token</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Deletion result</returns>
    Task<ApiResponse<object>> DeleteAccountAsync(string confirmationToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user audit log
    /// </summary>
    /// <param name="fromDate">From date filter</param>
    /// <param name="toDate">To date filter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Audit log entries</returns>
    Task<ApiResponse<List<AuditLogEntry>>> GetAuditLogAsync(DateTime? fromDate = null, DateTime? toDate = null, CancellationToken cancellationToken = default);
}
