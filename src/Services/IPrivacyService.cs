using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service for privacy and compliance operations
/// </summary>
public interface IPrivacyService
{
    /// <summary>
    /// Updates user's privacy settings
    /// </summary>
    /// <param name="settings">New privacy settings</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated privacy settings</returns>
    Task<PrivacySettings> UpdatePrivacySettingsAsync(PrivacySettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports user data for GDPR compliance
    /// </summary>
    /// <param name="format">Export format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Exported data as byte array</returns>
    Task<byte[]> ExportUserDataAsync(string format = "json", CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user's audit trail
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of audit log entries</returns>
    Task<List<AuditLogEntry>> GetAuditLogAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Requests deletion of user data
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Request result</returns>
    Task<bool> RequestDataDeletionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs a privacy-related action
    /// </summary>
    /// <param name="action">Action performed</param>
    /// <param name="details">Action details</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task LogPrivacyActionAsync(string action, string details, CancellationToken cancellationToken = default);
}
