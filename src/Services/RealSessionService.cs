/*
 * Keeps user sessions in process memory, in static concurrent dictionaries that every instance of
 * the service shares, together with a per-session activity log and a set of locked session ids.
 * Creating a session first checks the per-level concurrent limit, may force-terminate one of the
 * user's sessions, then works out the timeout and the device, browser and OS labels from the user
 * agent. Validation runs a fixed sequence (existence, active flag, expiry, lock, IP and user-agent
 * checks, required level) and on success can record the access and push the expiry forward.
 * Termination, expiry and cleanup only mark sessions inactive with a reason and time, and nothing
 * removes them from the store, so statistics, search and paging also see terminated sessions.
 * Creation, access, extension, termination and failed security checks are written to the activity
 * log through LogSessionActivityAsync.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Extensions;
using Microsoft.Extensions.Options;


namespace MelnoLia.Auth.Services
{
    /// <summary>
    /// Real session management service with persistence and activity tracking
    /// </summary>
    public class RealSessionService : ISessionService
    {
        // Static storage to ensure sessions persist across dependency injection scopes
        private static readonly ConcurrentDictionary<string, UserSession> _sessions = new();
        /// <summary>
        /// Activity lists keyed by session id. Keys are added on first log and are never removed,
        /// not even when the session is terminated.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<SessionActivity>> _activities = new();
        /// <summary>
        /// Presence of a key is what marks a session as locked. The value holds the lock reason
        /// followed by the lock time in round-trip ("O") format, and only LockSessionAsync writes
        /// it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<string>> _lockedSessions = new();
        /// <summary>
        /// Guards the List instances inside _activities. ConcurrentDictionary makes single key
        /// operations atomic, but List&lt;T&gt; itself is not thread-safe, so appends, trims and
        /// reads all take this lock.
        /// </summary>
        private static readonly object _lockObject = new object();
        
        private readonly ILogger<RealSessionService> _logger;
        private readonly AuthOptions _options;
        /// <summary>
        /// Maximum concurrent sessions per requested level, looked up by GetConcurrentSessionLimit.
        /// Levels missing from this table fall back to 3. Example: a user asking for a
        /// SuperAdministrator session may hold at most one live session before one is evicted.
        /// </summary>
        private readonly Dictionary<SessionSecurityLevel, int> _sessionLimits = new()
        {
            { SessionSecurityLevel.Normal, 5 },
            { SessionSecurityLevel.Elevated, 3 },
            { SessionSecurityLevel.Administrator, 2 },
            { SessionSecurityLevel.SuperAdministrator, 1 }
        };

        /// <summary>
        /// The options value is read once, so the session timeouts used by GetSessionTimeout are
        /// fixed for the life of this instance.
        /// </summary>
        public RealSessionService(ILogger<RealSessionService> logger, IOptions<AuthOptions> options)
        {
            _logger = logger;
            _options = options.Value;
        }

        /// <summary>
        /// Returns a failure result instead of throwing. Any exception, including one from the
        /// eviction step, is logged and turned into a failure message. When the limit is hit the
        /// eviction runs before the new id is generated, so the new session is never the one
        /// evicted.
        /// </summary>
        public async Task<CreateSessionResult> CreateSessionAsync(CreateSessionRequest request)
        {
            try
            {
                _logger.LogInformation("Creating session for user: {UserId}", request.UserId);

                // Check concurrent session limits
                if (await HasExceededConcurrentSessionLimitAsync(request.UserId, request.SecurityLevel))
                {
                    _logger.LogWarning("Concurrent session limit exceeded for user: {UserId}", request.UserId);
                    
                    // Terminate the oldest session to make room
                    var existingSessions = await GetUserSessionsAsync(request.UserId);
                    // Only unexpired sessions at or below the requested level can be evicted, as
                    // only those count towards the limit. If the user has none, nothing is
                    // terminated and the new session is still created, so the count can go past
                    // the limit.
                    var oldestSession = existingSessions
                        .Where(s => s.SecurityLevel <= request.SecurityLevel && s.ExpiresAt > DateTime.UtcNow)
                        .OrderBy(s => s.LastAccessedAt)
                        .FirstOrDefault();

                    // The eviction is forced and logged as a SessionTerminated activity like any
                    // other termination. That call sets IsActive to false, so the evicted session
                    // stops counting toward the limit right away.
                    if (oldestSession != null)
                    {
                        await TerminateSessionAsync(new TerminateSessionRequest
                        {
                            SessionId = oldestSession.SessionId,
                            Reason = "Concurrent session limit exceeded - terminated oldest session",
                            IsForced = true
                        });
                    }
                }

                // Create new session
                var sessionId = GenerateSessionId();
                var now = DateTime.UtcNow;
                // A custom timeout overrides the per-level default. Example: an Elevated request
                // with no CustomTimeout gets 4 hours, so ExpiresAt = now + 4h.
                var timeout = GetSessionTimeout(request.SecurityLevel, request.CustomTimeout);

                // CreatedAt and LastAccessedAt share the same instant, and AccessCount starts at
                // 1, so creation counts as the first access. The three user-agent labels are all
                // null when the user agent is null or empty.
                var session = new UserSession
                {
                    SessionId = sessionId,
                    UserId = request.UserId,
                    Username = request.Username,
                    CreatedAt = now,
                    LastAccessedAt = now,
                    ExpiresAt = now.Add(timeout),
                    IpAddress = request.IpAddress,
                    UserAgent = request.UserAgent,
                    DeviceType = DetermineDeviceType(request.UserAgent),
                    Browser = DetermineBrowser(request.UserAgent),
                    OperatingSystem = DetermineOperatingSystem(request.UserAgent),
                    AuthenticationMethod = request.AuthenticationMethod,
                    SecurityLevel = request.SecurityLevel,
                    IsRemembered = request.RememberSession,
                    AccessCount = 1,
                    Metadata = request.Metadata
                };

                // Set location based on IP (simplified)
                if (!string.IsNullOrEmpty(request.IpAddress))
                {
                    // Location and TimeZone stay unset when no IP address was supplied, so
                    // consumers must allow null here.
                    session.Location = "Location lookup not implemented";
                    session.TimeZone = TimeZoneInfo.Local.Id;
                }

                // Store session
                _sessions[sessionId] = session;

                // Log session creation activity
                await LogSessionActivityAsync(new SessionActivity
                {
                    SessionId = sessionId,
                    UserId = request.UserId,
                    ActivityType = SessionActivityType.SessionCreated,
                    IpAddress = request.IpAddress,
                    UserAgent = request.UserAgent,
                    Details = JsonSerializer.Serialize(new { SecurityLevel = request.SecurityLevel.ToString() })
                });

                _logger.LogInformation("Session created successfully: {SessionId} for user: {UserId}", sessionId, request.UserId);

                // The session is already stored and logged at this point. A failure result is only
                // possible from an exception thrown earlier.
                return CreateSessionResult.CreateSuccess(session);
            }
            catch (Exception ex)
            {
                // The exception message is placed in the failure result that goes back to the
                // caller.
                _logger.LogError(ex, "Error creating session for user: {UserId}", request.UserId);
                return CreateSessionResult.CreateFailure($"Session creation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that fails decides the reason.
        /// Example: a session that is both expired and locked reports Expired, because expiry is
        /// checked first. Side effects happen only on the expiry path (the session is marked
        /// terminated), on a security issue (an activity is logged) and on a successful access
        /// update.
        /// </summary>
        public async Task<ValidateSessionResult> ValidateSessionAsync(ValidateSessionRequest request)
        {
            try
            {
                // Check if session exists
                if (!_sessions.TryGetValue(request.SessionId, out var session))
                {
                    // Unknown ids and ids that were never created both land here. Terminated
                    // sessions stay in the store, so they reach the next check and report
                    // Terminated instead.
                    return ValidateSessionResult.CreateInvalid(SessionValidationFailureReason.NotFound, "Session not found");
                }

                // Check if session is active
                if (!session.IsActive)
                {
                    return ValidateSessionResult.CreateInvalid(SessionValidationFailureReason.Terminated, "Session has been terminated");
                }

                // Check expiration
                if (session.ExpiresAt < DateTime.UtcNow)
                {
                    // Mark as inactive
                    session.IsActive = false;
                    session.TerminationReason = "Session expired";
                    session.TerminatedAt = DateTime.UtcNow;
                    
                    // Expiry is enforced lazily here, and also by CleanupExpiredSessionsAsync.
                    // Until one of them runs, an expired session still has IsActive true and is
                    // still counted by GetUserSessionsAsync.
                    return ValidateSessionResult.CreateInvalid(SessionValidationFailureReason.Expired, "Session has expired");
                }

                // Check if session is locked
                if (_lockedSessions.ContainsKey(request.SessionId))
                {
                    // The lock check runs before the IP and user-agent checks, so a locked session
                    // never produces a SuspiciousActivity log entry.
                    return ValidateSessionResult.CreateInvalid(SessionValidationFailureReason.Locked, "Session is locked due to suspicious activity");
                }

                // Security checks
                var securityIssue = await PerformSecurityChecksAsync(session, request.IpAddress, request.UserAgent);
                // Any IP change on any security level fails validation. Only the risk score
                // differs by level. The issue object is serialized into Details, so the log keeps
                // the reason, the message and the score.
                if (securityIssue != null)
                {
                    // Log suspicious activity
                    await LogSessionActivityAsync(new SessionActivity
                    {
                        SessionId = request.SessionId,
                        UserId = session.UserId,
                        ActivityType = SessionActivityType.SuspiciousActivity,
                        IpAddress = request.IpAddress,
                        UserAgent = request.UserAgent,
                        Details = JsonSerializer.Serialize(securityIssue),
                        IsSuspicious = true,
                        RiskScore = securityIssue.RiskScore
                    });

                    return ValidateSessionResult.CreateInvalid(securityIssue.FailureReason, securityIssue.Message);
                }

                // Check if session security level is sufficient for the requested operation
                if (request.RequiredSecurityLevel.HasValue)
                {
                    // This relies on the numeric order of the SessionSecurityLevel values, so a
                    // higher level also satisfies a lower requirement.
                    if (session.SecurityLevel < request.RequiredSecurityLevel.Value)
                    {
                        return ValidateSessionResult.CreateInvalid(
                            SessionValidationFailureReason.PolicyViolation, 
                            $"Session security level {session.SecurityLevel} is insufficient. Required: {request.RequiredSecurityLevel.Value}");
                    }
                }

                // Update last accessed time if requested
                var wasExtended = false;
                // When UpdateLastAccessed is false the call is a pure check. LastAccessedAt,
                // AccessCount and ExpiresAt are left unchanged, and no SessionAccessed entry is
                // logged.
                if (request.UpdateLastAccessed)
                {
                    session.LastAccessedAt = DateTime.UtcNow;
                    session.AccessCount++;

                    // Auto-extend non-remembered sessions if close to expiry
                    if (session.ExpiresAt - DateTime.UtcNow < TimeSpan.FromMinutes(30) && !session.IsRemembered)
                    {
                        // The extension resets the expiry from now instead of adding to it, and it
                        // ignores any custom timeout from creation. Example: an Elevated session
                        // with 10 minutes left becomes valid for 4 hours from now. Remembered
                        // sessions are never auto-extended here.
                        var extensionTime = GetSessionTimeout(session.SecurityLevel);
                        session.ExpiresAt = DateTime.UtcNow.Add(extensionTime);
                        wasExtended = true;
                    }

                    // Log session access
                    await LogSessionActivityAsync(new SessionActivity
                    {
                        SessionId = request.SessionId,
                        UserId = session.UserId,
                        ActivityType = SessionActivityType.SessionAccessed,
                        IpAddress = request.IpAddress,
                        UserAgent = request.UserAgent
                    });
                }

                // wasExtended tells the caller that ExpiresAt moved, which is only possible when
                // UpdateLastAccessed was set.
                return ValidateSessionResult.CreateValid(session, wasExtended);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating session: {SessionId}", request.SessionId);
                // An unexpected error is reported as a SecurityViolation, so an exception counts
                // as a denial rather than a pass.
                return ValidateSessionResult.CreateInvalid(SessionValidationFailureReason.SecurityViolation, $"Validation error: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds time to the current expiry, not to now. Example: 10 minutes left plus an explicit 1
        /// hour gives 70 minutes left. Only the IsActive flag is checked, so an expired session
        /// that has not yet been marked inactive can be pushed forward. Returns false for unknown
        /// or inactive ids.
        /// </summary>
        public async Task<bool> ExtendSessionAsync(string sessionId, TimeSpan? additionalTime = null)
        {
            try
            {
                if (_sessions.TryGetValue(sessionId, out var session) && session.IsActive)
                {
                    // With no explicit amount, the level's default timeout is used, the same value
                    // that GetSessionTimeout gives at creation when there is no custom timeout.
                    var extension = additionalTime ?? GetSessionTimeout(session.SecurityLevel);
                    session.ExpiresAt = session.ExpiresAt.Add(extension);

                    await LogSessionActivityAsync(new SessionActivity
                    {
                        SessionId = sessionId,
                        UserId = session.UserId,
                        ActivityType = SessionActivityType.SessionExtended,
                        Details = JsonSerializer.Serialize(new { ExtensionMinutes = extension.TotalMinutes })
                    });

                    _logger.LogInformation("Session extended: {SessionId} by {Minutes} minutes", sessionId, extension.TotalMinutes);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error extending session: {SessionId}", sessionId);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when this call changed the session from active to inactive. Unknown or
        /// already terminated ids give false and log nothing. The session itself is kept in the
        /// store with its reason and time.
        /// </summary>
        public async Task<bool> TerminateSessionAsync(TerminateSessionRequest request)
        {
            try
            {
                // The TryGetValue-then-IsActive check is not atomic. Two concurrent calls on the
                // same session could both see IsActive true and both log a termination.
                if (_sessions.TryGetValue(request.SessionId, out var session) && session.IsActive)
                {
                    session.IsActive = false;
                    session.TerminationReason = request.Reason;
                    session.TerminatedAt = DateTime.UtcNow;

                    await LogSessionActivityAsync(new SessionActivity
                    {
                        SessionId = request.SessionId,
                        UserId = session.UserId,
                        ActivityType = SessionActivityType.SessionTerminated,
                        Details = JsonSerializer.Serialize(new { 
                            Reason = request.Reason, 
                            IsForced = request.IsForced,
                            TerminatedBy = request.TerminatedBy 
                        })
                    });

                    // Remove from locked sessions if present
                    _lockedSessions.TryRemove(request.SessionId, out _);

                    _logger.LogInformation("Session terminated: {SessionId} - {Reason}", request.SessionId, request.Reason);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error terminating session: {SessionId}", request.SessionId);
                return false;
            }
        }

        /// <summary>
        /// Terminates every session from GetUserSessionsAsync except the excluded one, for example
        /// to keep the caller's own session. Because excludeSessionId defaults to null and ids are
        /// never null, leaving it out terminates all of them.
        /// </summary>
        public async Task<int> TerminateAllUserSessionsAsync(string userId, string reason, string? excludeSessionId = null)
        {
            try
            {
                var userSessions = await GetUserSessionsAsync(userId);
                var terminatedCount = 0;

                foreach (var session in userSessions)
                {
                    if (session.SessionId != excludeSessionId)
                    {
                        await TerminateSessionAsync(new TerminateSessionRequest
                        {
                            SessionId = session.SessionId,
                            Reason = reason,
                            IsForced = true
                        });
                        // Counted whether or not TerminateSessionAsync returned true. A session
                        // already made inactive by a concurrent call is still included in the
                        // count.
                        terminatedCount++;
                    }
                }

                _logger.LogInformation("Terminated {Count} sessions for user: {UserId}", terminatedCount, userId);

                return terminatedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error terminating all sessions for user: {UserId}", userId);
                return 0;
            }
        }

        /// <summary>
        /// Matches the user id ignoring case and filters on the IsActive flag only, so sessions
        /// past ExpiresAt that have not yet been marked are included. The most recently used
        /// session comes first.
        /// </summary>
        public Task<List<UserSession>> GetUserSessionsAsync(string userId)
        {
            return Task.FromResult(_sessions.Values
                .Where(s => s.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase) && s.IsActive)
                .OrderByDescending(s => s.LastAccessedAt)
                .ToList());
        }

        /// <summary>
        /// Returns the session whatever its state, terminated or expired included. The result is
        /// null only when the id was never stored.
        /// </summary>
        public Task<UserSession?> GetSessionAsync(string sessionId)
        {
            _sessions.TryGetValue(sessionId, out var session);
            return Task.FromResult(session);
        }

        /// <summary>
        /// Never throws. A failure is only logged, so callers can await this inside their own try
        /// blocks without extra handling.
        /// </summary>
        public Task LogSessionActivityAsync(SessionActivity activity)
        {
            try
            {
                // Each session id gets its own list. Activities for unknown or terminated ids are
                // still stored. The lists are changed and read only under _lockObject.
                lock (_lockObject)
                {
                    // Check-then-add is safe here only because every writer holds _lockObject.
                    if (!_activities.ContainsKey(activity.SessionId))
                    {
                        _activities[activity.SessionId] = new List<SessionActivity>();
                    }

                    _activities[activity.SessionId].Add(activity);

                    // Keep only last 1000 activities per session to prevent memory issues
                    if (_activities[activity.SessionId].Count > 1000)
                    {
                        // Trimming keeps the 1000 newest entries by OccurredAt. Once a list
                        // reaches this size, every later append adds a 1001st item and triggers a
                        // full sort and copy of the list.
                        _activities[activity.SessionId] = _activities[activity.SessionId]
                            .OrderByDescending(a => a.OccurredAt)
                            .Take(1000)
                            .ToList();
                    }
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error logging session activity");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// All filters combine with AND. The session id is matched exactly, while the user id is
        /// matched ignoring case. from and to are inclusive, and an empty activityTypes list means
        /// no type filter. Results from all matched sessions are merged and sorted newest first.
        /// </summary>
        public Task<List<SessionActivity>> GetSessionActivitiesAsync(string? sessionId = null, string? userId = null, 
            DateTime? from = null, DateTime? to = null, List<SessionActivityType>? activityTypes = null)
        {
            var activities = new List<SessionActivity>();

            // Get activities from specified session or all sessions
            var sessionsToSearch = sessionId != null 
                ? _activities.Where(kv => kv.Key == sessionId) 
                : _activities;

            // The session-id filter above is deferred, so it is evaluated here inside the lock
            // together with the per-list filters. The filtered items are copied into activities
            // before the lock is released.
            lock (_lockObject)
            {
                foreach (var sessionActivities in sessionsToSearch)
                {
                    var filteredActivities = sessionActivities.Value.AsEnumerable();

                    if (userId != null)
                        filteredActivities = filteredActivities.Where(a => a.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));

                    if (from.HasValue)
                        filteredActivities = filteredActivities.Where(a => a.OccurredAt >= from.Value);

                    if (to.HasValue)
                        filteredActivities = filteredActivities.Where(a => a.OccurredAt <= to.Value);

                    if (activityTypes != null && activityTypes.Any())
                        filteredActivities = filteredActivities.Where(a => activityTypes.Contains(a.ActivityType));

                    activities.AddRange(filteredActivities);
                }
            }

            // Sorting after the lock works on the copied list, not on the shared activity lists.
            return Task.FromResult(activities.OrderByDescending(a => a.OccurredAt).ToList());
        }

        /// <summary>
        /// Builds a snapshot of counts over all stored sessions, terminated ones included. The
        /// activity lists are flattened under the lock first. Most active users are sessions with
        /// IsActive set and accessed today, grouped by user id, ranked by today's activity count
        /// and cut to the top 10. On any error an empty SessionStatistics is returned.
        /// </summary>
        public Task<SessionStatistics> GetSessionStatisticsAsync()
        {
            try
            {
                var now = DateTime.UtcNow;
                // today is the UTC calendar date, because now is UtcNow. Every "today" figure uses
                // UTC midnight as its boundary.
                var today = now.Date;
                List<SessionActivity> allActivities;
                lock (_lockObject)
                {
                    allActivities = _activities.Values.SelectMany(a => a).ToList();
                }

                // Active counts need both the flag and an unexpired ExpiresAt, unlike
                // GetUserSessionsAsync. SessionsTerminatedToday counts sessions with a
                // TerminatedAt date of today, whether the end came from a termination, expiry on
                // validation or cleanup.
                var stats = new SessionStatistics
                {
                    ActiveSessionCount = _sessions.Values.Count(s => s.IsActive && s.ExpiresAt > now),
                    SessionsCreatedToday = _sessions.Values.Count(s => s.CreatedAt.Date == today),
                    SessionsTerminatedToday = _sessions.Values.Count(s => s.TerminatedAt?.Date == today),
                    SuspiciousActivitiesToday = allActivities.Count(a => a.IsSuspicious && a.OccurredAt.Date == today),
                    SessionsBySecurityLevel = _sessions.Values
                        .Where(s => s.IsActive && s.ExpiresAt > now)
                        .GroupBy(s => s.SecurityLevel)
                        .ToDictionary(g => g.Key, g => g.Count()),
                    SessionsByDeviceType = _sessions.Values
                        .Where(s => s.IsActive && s.ExpiresAt > now && !string.IsNullOrEmpty(s.DeviceType))
                        .GroupBy(s => s.DeviceType!)
                        .ToDictionary(g => g.Key, g => g.Count())
                };

                // Calculate average session duration
                var terminatedSessions = _sessions.Values.Where(s => s.TerminatedAt.HasValue).ToList();
                // The average is left at its default when no session has ever ended, because
                // Average throws on an empty sequence. The value is in minutes. Example: sessions
                // that lasted 30 and 90 minutes give 60.
                if (terminatedSessions.Any())
                {
                    stats.AverageSessionDuration = terminatedSessions
                        .Average(s => (s.TerminatedAt!.Value - s.CreatedAt).TotalMinutes);
                }

                // Most active users (today)
                stats.MostActiveUsers = _sessions.Values
                    .Where(s => s.IsActive && s.LastAccessedAt.Date == today)
                    .GroupBy(s => s.UserId)
                    .Select(g => new UserActivitySummary
                    {
                        UserId = g.Key,
                        Username = g.First().Username,
                        ActiveSessions = g.Count(),
                        ActivitiesToday = allActivities.Count(a => a.UserId == g.Key && a.OccurredAt.Date == today),
                        LastActivity = g.Max(s => s.LastAccessedAt)
                    })
                    .OrderByDescending(u => u.ActivitiesToday)
                    .Take(10)
                    .ToList();

                return Task.FromResult(stats);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting session statistics");
                return Task.FromResult(new SessionStatistics());
            }
        }

        /// <summary>
        /// Only sets IsActive to false with a reason and time. The sessions stay in the dictionary,
        /// so memory use is not reduced and no termination activity is logged. The returned count
        /// is the number of sessions changed by this run.
        /// </summary>
        public Task<int> CleanupExpiredSessionsAsync()
        {
            try
            {
                var now = DateTime.UtcNow;
                // Strict comparison: a session whose ExpiresAt equals now is not cleaned up.
                var expiredSessions = _sessions.Values.Where(s => s.IsActive && s.ExpiresAt < now).ToList();
                
                foreach (var session in expiredSessions)
                {
                    session.IsActive = false;
                    session.TerminationReason = "Session expired during cleanup";
                    session.TerminatedAt = now;
                }

                _logger.LogInformation("Cleaned up {Count} expired sessions", expiredSessions.Count);
                
                return Task.FromResult(expiredSessions.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up expired sessions");
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// The count includes every active, unexpired session of the user at any level, but the
        /// limit comes from the requested level. Example: a user holding 2 Normal sessions who asks
        /// for an Administrator session (limit 2) is over the limit.
        /// </summary>
        public Task<bool> HasExceededConcurrentSessionLimitAsync(string userId, SessionSecurityLevel securityLevel)
        {
            var activeSessions = _sessions.Values.Count(s => 
                s.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase) && 
                s.IsActive && 
                s.ExpiresAt > DateTime.UtcNow);

            var limit = GetConcurrentSessionLimit(securityLevel);
            
            // The comparison is >= because the caller is about to add one more session. Example: 5
            // live Normal sessions against a limit of 5 gives true, so one is evicted before the
            // sixth is created.
            return Task.FromResult(activeSessions >= limit);
        }

        public int GetConcurrentSessionLimit(SessionSecurityLevel securityLevel)
        {
            // Returns the table entry when the level is listed, otherwise 3.
            return _sessionLimits.GetValueOrDefault(securityLevel, 3); // Default limit
        }

        /// <summary>
        /// Reports true for any difference in IP or user agent, whatever the security level.
        /// Comparison is ordinal and case-sensitive, and the check is skipped when either side is
        /// null or empty. Nothing is logged or changed here.
        /// </summary>
        public Task<bool> DetectSuspiciousActivityAsync(string sessionId, string currentIpAddress, string currentUserAgent)
        {
            try
            {
                if (!_sessions.TryGetValue(sessionId, out var session))
                    return Task.FromResult(false);

                bool suspicious = false;

                // IP address change detection
                if (!string.IsNullOrEmpty(session.IpAddress) && 
                    !string.IsNullOrEmpty(currentIpAddress) && 
                    session.IpAddress != currentIpAddress)
                {
                    suspicious = true;
                }

                // User agent change detection
                if (!string.IsNullOrEmpty(session.UserAgent) && 
                    !string.IsNullOrEmpty(currentUserAgent) && 
                    session.UserAgent != currentUserAgent)
                {
                    suspicious = true;
                }

                return Task.FromResult(suspicious);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error detecting suspicious activity for session: {SessionId}", sessionId);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// The session id is not checked against the store, so any id can be locked, and locking
        /// again overwrites the earlier reason and time. Only ValidateSessionAsync reads the lock,
        /// and TerminateSessionAsync clears it.
        /// </summary>
        public Task<bool> LockSessionAsync(string sessionId, string reason)
        {
            try
            {
                _lockedSessions[sessionId] = new List<string> { reason, DateTime.UtcNow.ToString("O") };
                
                _logger.LogWarning("Session locked: {SessionId} - {Reason}", sessionId, reason);

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error locking session: {SessionId}", sessionId);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Returns false when the id was not locked. unlockedBy is only written to the log and is
        /// not stored anywhere.
        /// </summary>
        public Task<bool> UnlockSessionAsync(string sessionId, string unlockedBy)
        {
            try
            {
                var result = _lockedSessions.TryRemove(sessionId, out _);
                if (result)
                {
                    _logger.LogInformation("Session unlocked: {SessionId} by {UnlockedBy}", sessionId, unlockedBy);
                }

                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error unlocking session: {SessionId}", sessionId);
                return Task.FromResult(false);
            }
        }

        public Task<List<UserSession>> GetInactiveSessionsAsync()
        {
            // Inactivity is measured from LastAccessedAt, regardless of ExpiresAt. A remembered
            // session with a long expiry is still listed once it has gone 24 hours unused.
            var cutoffTime = DateTime.UtcNow.Subtract(TimeSpan.FromHours(24));
            return Task.FromResult(_sessions.Values
                .Where(s => s.IsActive && s.LastAccessedAt < cutoffTime)
                .ToList());
        }

        /// <summary>
        /// Replaces the whole metadata string. It works on terminated sessions too, since only
        /// existence is checked, and the change is not written to the activity log.
        /// </summary>
        public Task<bool> UpdateSessionMetadataAsync(string sessionId, string metadata)
        {
            try
            {
                if (_sessions.TryGetValue(sessionId, out var session))
                {
                    session.Metadata = metadata;
                    return Task.FromResult(true);
                }

                return Task.FromResult(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating session metadata: {SessionId}", sessionId);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// The page number is 1-based. Example: page 3 with pageSize 50 skips 100 and returns up to
        /// 50 sessions. TotalCount is the count before paging, so callers can work out the number
        /// of pages.
        /// </summary>
        public Task<(List<UserSession> Sessions, int TotalCount)> GetAllActiveSessionsAsync(int page = 1, int pageSize = 50)
        {
            var now = DateTime.UtcNow;
            var activeSessions = _sessions.Values
                .Where(s => s.IsActive && s.ExpiresAt > now)
                .OrderByDescending(s => s.LastAccessedAt)
                .ToList();

            var totalCount = activeSessions.Count;
            var pagedSessions = activeSessions
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            return Task.FromResult((pagedSessions, totalCount));
        }

        /// <summary>
        /// Criteria combine with AND. Username, browser and OS use case-insensitive substring
        /// matching, and user id uses case-insensitive equality. IP, device type and authentication
        /// method must match exactly. Results are sorted by most recent access and capped at
        /// MaxResults.
        /// </summary>
        public Task<List<UserSession>> SearchSessionsAsync(SessionSearchCriteria criteria)
        {
            var query = _sessions.Values.AsEnumerable();

            // ActiveOnly and IncludeTerminated are independent. With ActiveOnly false and
            // IncludeTerminated true, every stored session is a candidate.
            if (criteria.ActiveOnly)
                query = query.Where(s => s.IsActive && s.ExpiresAt > DateTime.UtcNow);

            // TerminatedAt is set by termination, by expiry on validation and by cleanup.
            // Excluding terminated sessions therefore also drops sessions already marked as
            // expired.
            if (!criteria.IncludeTerminated)
                query = query.Where(s => !s.TerminatedAt.HasValue);

            if (!string.IsNullOrEmpty(criteria.UserId))
                query = query.Where(s => s.UserId.Equals(criteria.UserId, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(criteria.Username))
                query = query.Where(s => s.Username.Contains(criteria.Username, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(criteria.IpAddress))
                query = query.Where(s => s.IpAddress == criteria.IpAddress);

            if (!string.IsNullOrEmpty(criteria.DeviceType))
                query = query.Where(s => s.DeviceType == criteria.DeviceType);

            // Sessions created without a user agent have a null Browser and never match a browser
            // filter. The same holds for the OS filter below.
            if (!string.IsNullOrEmpty(criteria.Browser))
                query = query.Where(s => s.Browser?.Contains(criteria.Browser, StringComparison.OrdinalIgnoreCase) ?? false);

            if (!string.IsNullOrEmpty(criteria.OperatingSystem))
                query = query.Where(s => s.OperatingSystem?.Contains(criteria.OperatingSystem, StringComparison.OrdinalIgnoreCase) ?? false);

            if (criteria.SecurityLevel.HasValue)
                query = query.Where(s => s.SecurityLevel == criteria.SecurityLevel.Value);

            if (!string.IsNullOrEmpty(criteria.AuthenticationMethod))
                query = query.Where(s => s.AuthenticationMethod == criteria.AuthenticationMethod);

            if (criteria.CreatedAfter.HasValue)
                query = query.Where(s => s.CreatedAt >= criteria.CreatedAfter.Value);

            if (criteria.CreatedBefore.HasValue)
                query = query.Where(s => s.CreatedAt <= criteria.CreatedBefore.Value);

            if (criteria.LastAccessedAfter.HasValue)
                query = query.Where(s => s.LastAccessedAt >= criteria.LastAccessedAfter.Value);

            if (criteria.LastAccessedBefore.HasValue)
                query = query.Where(s => s.LastAccessedAt <= criteria.LastAccessedBefore.Value);

            var results = query
                .OrderByDescending(s => s.LastAccessedAt)
                .Take(criteria.MaxResults)
                .ToList();

            return Task.FromResult(results);
        }

        // Helper methods

        private static string GenerateSessionId()
        {
            // The "N" format gives the 32 hex digits of a random GUID without hyphens. The hex
            // tick count is appended after it, so ids vary in length and sort roughly by creation
            // time within their suffix.
            return Guid.NewGuid().ToString("N") + DateTime.UtcNow.Ticks.ToString("X");
        }

        /// <summary>
        /// A custom timeout wins for every level. Otherwise Administrator and Elevated use fixed 2
        /// and 4 hours, SuperAdministrator uses its own configured value, and Normal or any other
        /// level uses the general configured timeout.
        /// </summary>
        private TimeSpan GetSessionTimeout(SessionSecurityLevel securityLevel, TimeSpan? customTimeout = null)
        {
            if (customTimeout.HasValue)
                return customTimeout.Value;

            return securityLevel switch
            {
                SessionSecurityLevel.SuperAdministrator => _options.SuperAdminSessionTimeout,
                SessionSecurityLevel.Administrator => TimeSpan.FromHours(2),
                SessionSecurityLevel.Elevated => TimeSpan.FromHours(4),
                _ => _options.SessionTimeout
            };
        }

        private static string? DetermineDeviceType(string? userAgent)
        {
            if (string.IsNullOrEmpty(userAgent))
                return null;

            var ua = userAgent.ToLowerInvariant();
            
            // The order of tests matters. A string containing "android" or "mobile" is classed
            // Mobile even if it also contains "tablet", and only the remaining strings are tested
            // for tablet terms. Anything non-empty that matches none of them counts as Desktop.
            if (ua.Contains("mobile") || ua.Contains("android") || ua.Contains("iphone"))
                return "Mobile";
            
            if (ua.Contains("tablet") || ua.Contains("ipad"))
                return "Tablet";
            
            return "Desktop";
        }

        /// <summary>
        /// Labels come from simple substring tests on the lower-cased string, and the first match
        /// wins. Returns null only for null or empty input, and "Unknown" when nothing matches.
        /// </summary>
        private static string? DetermineBrowser(string? userAgent)
        {
            if (string.IsNullOrEmpty(userAgent))
                return null;

            var ua = userAgent.ToLowerInvariant();
            
            // "edge" is tested before "chrome", and "chrome" before "safari". A string containing
            // both "chrome" and "safari" is therefore labelled Google Chrome, and Safari is chosen
            // only when neither earlier term appears.
            if (ua.Contains("edge"))
                return "Microsoft Edge";
            
            if (ua.Contains("chrome"))
                return "Google Chrome";
            
            if (ua.Contains("firefox"))
                return "Mozilla Firefox";
            
            if (ua.Contains("safari"))
                return "Apple Safari";
            
            if (ua.Contains("opera"))
                return "Opera";
            
            return "Unknown";
        }

        private static string? DetermineOperatingSystem(string? userAgent)
        {
            if (string.IsNullOrEmpty(userAgent))
                return null;

            var ua = userAgent.ToLowerInvariant();
            
            if (ua.Contains("windows"))
                return "Windows";
            
            // iOS terms are tested before "mac". A string containing both "iphone" and "mac" is
            // labelled iOS, and "windows" takes priority over everything.
            if (ua.Contains("ios") || ua.Contains("iphone") || ua.Contains("ipad"))
                return "iOS";
            
            if (ua.Contains("android"))
                return "Android";
            
            if (ua.Contains("mac"))
                return "macOS";
            
            if (ua.Contains("linux"))
                return "Linux";
            
            return "Unknown";
        }

        /// <summary>
        /// Returns the first issue found, or null. An IP change always yields an issue, with score
        /// 80 for levels at or above Administrator and 40 below. A user-agent change yields an
        /// issue only for those higher levels, and only when the browser label differs. Below
        /// Administrator a user-agent change passes.
        /// </summary>
        private Task<SecurityIssue?> PerformSecurityChecksAsync(UserSession session, string currentIpAddress, string currentUserAgent)
        {
            // IP address change detection
            if (!string.IsNullOrEmpty(session.IpAddress) && 
                !string.IsNullOrEmpty(currentIpAddress) && 
                session.IpAddress != currentIpAddress)
            {
                // For high-security sessions, IP change is suspicious
                if (session.SecurityLevel >= SessionSecurityLevel.Administrator)
                {
                    return Task.FromResult<SecurityIssue?>(new SecurityIssue
                    {
                        FailureReason = SessionValidationFailureReason.IpAddressMismatch,
                        Message = "IP address mismatch detected for high-security session",
                        RiskScore = 80
                    });
                }

                // For normal sessions, report with a lower risk score
                return Task.FromResult<SecurityIssue?>(new SecurityIssue
                {
                    FailureReason = SessionValidationFailureReason.IpAddressMismatch,
                    Message = "IP address change detected",
                    RiskScore = 40
                });
            }

            // User agent change detection
            if (!string.IsNullOrEmpty(session.UserAgent) && 
                !string.IsNullOrEmpty(currentUserAgent) && 
                session.UserAgent != currentUserAgent)
            {
                // Browser version changes are less suspicious than different browsers
                if (session.SecurityLevel >= SessionSecurityLevel.Administrator && 
                    AreDifferentBrowsers(session.UserAgent, currentUserAgent))
                {
                    // Example: an Administrator session created from a string labelled Google
                    // Chrome and now seen with one labelled Mozilla Firefox fails with score 60.
                    // Two strings that map to the same browser label pass here even if their full
                    // text differs.
                    return Task.FromResult<SecurityIssue?>(new SecurityIssue
                    {
                        FailureReason = SessionValidationFailureReason.UserAgentMismatch,
                        Message = "Browser change detected for high-security session",
                        RiskScore = 60
                    });
                }
            }

            return Task.FromResult<SecurityIssue?>(null);
        }

        /// <summary>
        /// Compares the labels from DetermineBrowser, not the raw strings. Two unrecognised user
        /// agents both map to "Unknown" and therefore count as the same browser.
        /// </summary>
        private static bool AreDifferentBrowsers(string userAgent1, string userAgent2)
        {
            var browser1 = DetermineBrowser(userAgent1);
            var browser2 = DetermineBrowser(userAgent2);
            
            return browser1 != browser2;
        }

        /// <summary>
        /// Carries the failure reason, message and risk score from PerformSecurityChecksAsync back
        /// to ValidateSessionAsync, which serializes it as JSON into the SuspiciousActivity log
        /// entry.
        /// </summary>
        private class SecurityIssue
        {
            public SessionValidationFailureReason FailureReason { get; set; }
            public string Message { get; set; } = string.Empty;
            public int RiskScore { get; set; }
        }
    }
}
