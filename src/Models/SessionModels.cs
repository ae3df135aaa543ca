namespace MelnoLia.Auth.Models;

/// <summary>
/// Explicit values keep each level's number fixed if members move.
/// </summary>
public enum SessionSecurityLevel
{
    Normal = 0,
    Elevated = 1,
    Administrator = 2,
    SuperAdministrator = 3
}

/// <summary>
/// Numbered in blocks of ten per group; keep new members inside their block.
/// </summary>
public enum SessionActivityType
{
    // Session lifecycle
    SessionCreated = 0,
    SessionAccessed = 1,
    SessionExtended = 2,
    SessionTerminated = 3,
    
    // Authentication events
    Login = 10,
    Logout = 11,
    PasswordChange = 12,
    WebAuthnAuth = 13,
    
    // Resource access
    ResourceAccess = 20,
    ApiCall = 21,
    FileDownload = 22,
    FileUpload = 23,
    
    // Security events
    SuspiciousActivity = 30,
    SecurityViolation = 31,
    FailedAuth = 32
}

public enum SessionValidationFailureReason
{
    NotFound,
    Expired,
    Terminated,
    IpAddressMismatch,
    UserAgentMismatch,
    InsufficientSecurityLevel,
    Locked,
    SecurityViolation,
    PolicyViolation
}

/// <summary>
/// A server-side session of a user, with the device it came from and its security level.
/// </summary>
public class UserSession : MelnoLia.Auth.Services.SessionInfo
{
    public string Username { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? DeviceType { get; set; }
    public string? Browser { get; set; }
    public string? OperatingSystem { get; set; }
    public string? Location { get; set; }
    public string? TimeZone { get; set; }
    public string? AuthenticationMethod { get; set; }
    public SessionSecurityLevel SecurityLevel { get; set; }
    public bool IsRemembered { get; set; }
    public int AccessCount { get; set; }
    public string? Metadata { get; set; }

    /// <summary>
    /// Starts true: a session is active until it is terminated or found expired.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string? TerminationReason { get; set; }
    public DateTime? TerminatedAt { get; set; }
}

/// <summary>
/// One logged event of a session.
/// </summary>
public class SessionActivity
{
    public string SessionId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public SessionActivityType ActivityType { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? Details { get; set; }
    public bool IsSuspicious { get; set; }
    public int RiskScore { get; set; }
    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Figures over all sessions; the averages are in minutes.
/// </summary>
public class SessionStatistics
{
    public int ActiveSessionCount { get; set; }
    public int SessionsCreatedToday { get; set; }
    public int SessionsTerminatedToday { get; set; }
    public int SuspiciousActivitiesToday { get; set; }
    public double AverageSessionDuration { get; set; }
    public Dictionary<SessionSecurityLevel, int> SessionsBySecurityLevel { get; set; } = new();
    public Dictionary<string, int> SessionsByDeviceType { get; set; } = new();
    public List<UserActivitySummary> MostActiveUsers { get; set; } = new();
}

/// <summary>
/// A user's sessions and activity today.
/// </summary>
public class UserActivitySummary
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public int ActiveSessions { get; set; }
    public int ActivitiesToday { get; set; }
    public DateTime LastActivity { get; set; }
}

/// <summary>
/// What a new session is created with; a custom timeout replaces the level's timeout.
/// </summary>
public class CreateSessionRequest
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? AuthenticationMethod { get; set; }
    public SessionSecurityLevel SecurityLevel { get; set; }
    public bool RememberSession { get; set; }
    public TimeSpan? CustomTimeout { get; set; }
    public string? Metadata { get; set; }
}

/// <summary>
/// The created session, or why none was created.
/// </summary>
public class CreateSessionResult
{
    public bool Success { get; set; }
    public UserSession? Session { get; set; }
    public string? ErrorMessage { get; set; }

    public static CreateSessionResult CreateSuccess(UserSession session) => new() { Success = true, Session = session };

    public static CreateSessionResult CreateFailure(string errorMessage) => new() { Success = false, ErrorMessage = errorMessage };
}

/// <summary>
/// A session to check against the caller's address and browser, and optionally a level.
/// </summary>
public class ValidateSessionRequest
{
    public string SessionId { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public SessionSecurityLevel? RequiredSecurityLevel { get; set; }

    /// <summary>
    /// Starts true, so a successful validation counts as an access.
    /// </summary>
    public bool UpdateLastAccessed { get; set; } = true;
}

/// <summary>
/// Whether a session is valid; when not, the first failed check's reason.
/// </summary>
public class ValidateSessionResult
{
    public bool IsValid { get; set; }
    public UserSession? Session { get; set; }
    public bool WasExtended { get; set; }
    public SessionValidationFailureReason? FailureReason { get; set; }
    public string? ErrorMessage { get; set; }

    public static ValidateSessionResult CreateValid(UserSession session, bool wasExtended) =>
        new() { IsValid = true, Session = session, WasExtended = wasExtended };

    public static ValidateSessionResult CreateInvalid(SessionValidationFailureReason reason, string errorMessage) =>
        new() { IsValid = false, FailureReason = reason, ErrorMessage = errorMessage };
}

/// <summary>
/// A session to end, and why.
/// </summary>
public class TerminateSessionRequest
{
    public string SessionId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public bool IsForced { get; set; }
    public string? TerminatedBy { get; set; }
}
