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
    SecurityViolation
}
