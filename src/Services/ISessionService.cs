using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service interface for session management operations
/// </summary>
public interface ISessionService
{
    // Session Lifecycle Management

    /// <summary>
    /// Creates a new secure session
    /// </summary>
    /// <param name="request">Session creation parameters</param>
    /// <returns>Creation result with session ID</returns>
    Task<CreateSessionResult> CreateSessionAsync(CreateSessionRequest request);

    /// <summary>
    /// Validates an existing session and extends it if needed
    /// </summary>
    /// <param name="request">Validation parameters</param>
    /// <returns>Validation result with session status</returns>
    Task<ValidateSessionResult> ValidateSessionAsync(ValidateSessionRequest request);

    /// <summary>
    /// Manually extends a session
    /// </summary>
    /// <param name="sessionId">Session ID to extend</param>
    /// <param name="additionalTime">Additional time to add</param>
    /// <returns>True if extension was successful</returns>
    Task<bool> ExtendSessionAsync(string sessionId, TimeSpan? additionalTime = null);

    /// <summary>
    /// Terminates a specific session
    /// </summary>
    /// <param name="request">Termination parameters</param>
    /// <returns>True if termination was successful</returns>
    Task<bool> TerminateSessionAsync(TerminateSessionRequest request);

    /// <summary>
    /// Terminates all sessions for a specific user
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="reason">Termination reason</param>
    /// <param name="excludeSessionId">Session to exclude from termination</param>
    /// <returns>Number of sessions terminated</returns>
    Task<int> TerminateAllUserSessionsAsync(string userId, string reason, string? excludeSessionId = null);

    // Session Information

    /// <summary>
    /// Gets session information by ID
    /// </summary>
    /// <param name="sessionId">Session ID</param>
    /// <returns>Session information or null if not found</returns>
    Task<UserSession?> GetSessionAsync(string sessionId);

    /// <summary>
    /// Gets all active sessions for a user
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <returns>List of active sessions</returns>
    Task<List<UserSession>> GetUserSessionsAsync(string userId);

    /// <summary>
    /// Gets all active sessions
    /// </summary>
    /// <param name="page">Page number for pagination</param>
    /// <param name="pageSize">Page size for pagination</param>
    /// <returns>Paginated list of active sessions</returns>
    Task<(List<UserSession> Sessions, int TotalCount)> GetAllActiveSessionsAsync(int page = 1, int pageSize = 50);

    /// <summary>
    /// Searches sessions by criteria
    /// </summary>
    /// <param name="criteria">Search criteria</param>
    /// <returns>Matching sessions</returns>
    Task<List<UserSession>> SearchSessionsAsync(SessionSearchCriteria criteria);

    // Session Activity Tracking

    /// <summary>
    /// Logs session activity
    /// </summary>
    /// <param name="activity">Activity to log</param>
    /// <returns>Task representing the operation</returns>
    Task LogSessionActivityAsync(SessionActivity activity);

    /// <summary>
    /// Gets session activity history
    /// </summary>
    /// <param name="sessionId">Session ID (optional)</param>
    /// <param name="userId">User ID (optional)</param>
    /// <param name="from">Start date filter</param>
    /// <param name="to">End date filter</param>
    /// <param name="activityTypes">Activity types to filter</param>
    /// <returns>List of session activities</returns>
    Task<List<SessionActivity>> GetSessionActivitiesAsync(
        string? sessionId = null,
        string? userId = null,
        DateTime? from = null,
        DateTime? to = null,
        List<SessionActivityType>? activityTypes = null);

    // Session Statistics

    /// <summary>
    /// Gets session statistics
    /// </summary>
    /// <returns>Session statistics</returns>
    Task<SessionStatistics> GetSessionStatisticsAsync();

    /// <summary>
    /// Cleans up expired sessions
    /// </summary>
    /// <returns>Number of sessions cleaned up</returns>
    Task<int> CleanupExpiredSessionsAsync();

    // Security Features

    /// <summary>
    /// Checks if a user has exceeded concurrent session limits
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="securityLevel">User's security level</param>
    /// <returns>True if limit would be exceeded</returns>
    Task<bool> HasExceededConcurrentSessionLimitAsync(string userId, SessionSecurityLevel securityLevel);

    /// <summary>
    /// Gets concurrent session limit for a user's security level
    /// </summary>
    /// <param name="securityLevel">User's security level</param>
    /// <returns>Maximum concurrent sessions allowed</returns>
    int GetConcurrentSessionLimit(SessionSecurityLevel securityLevel);

    /// <summary>
    /// Detects suspicious session activity
    /// </summary>
    /// <param name="sessionId">Session ID</param>
    /// <param name="currentIpAddress">Current IP address</param>
    /// <param name="currentUserAgent">Current user agent</param>
    /// <returns>True if suspicious activity detected</returns>
    Task<bool> DetectSuspiciousActivityAsync(string sessionId, string currentIpAddress, string currentUserAgent);

    /// <summary>
    /// Locks/suspends a session due to security concerns
    /// </summary>
    /// <param name="sessionId">Session ID</param>
    /// <param name="reason">Lock reason</param>
    /// <returns>True if session was successfully locked</returns>
    Task<bool> LockSessionAsync(string sessionId, string reason);

    /// <summary>
    /// Unlocks a previously locked session
    /// </summary>
    /// <param name="sessionId">Session ID</param>
    /// <param name="unlockedBy">Who unlocked the session</param>
    /// <returns>True if session was successfully unlocked</returns>
    Task<bool> UnlockSessionAsync(string sessionId, string unlockedBy);

    // Cleanup and Maintenance

    /// <summary>
    /// Gets sessions that haven't been active for a specified period
    /// </summary>
    /// <returns>List of inactive sessions</returns>
    Task<List<UserSession>> GetInactiveSessionsAsync();

    /// <summary>
    /// Updates session metadata (like device fingerprint changes)
    /// </summary>
    /// <param name="sessionId">Session ID</param>
    /// <param name="metadata">Updated metadata</param>
    /// <returns>True if update was successful</returns>
    Task<bool> UpdateSessionMetadataAsync(string sessionId, string metadata);
}
