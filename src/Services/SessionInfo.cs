namespace MelnoLia.Auth.Services;

using MelnoLia.Auth.Models;

/// <summary>
/// Session information
/// </summary>
public class SessionInfo
{
    /// <summary>
    /// Unique session identifier
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// User ID associated with the session
    /// </summary>
    public string UserId { get; set; } = string.Empty;
    
    /// <summary>
    /// Session creation timestamp
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Last access timestamp
    /// </summary>
    public DateTime LastAccessedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Session expiration timestamp
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    
    /// <summary>
    /// Whether session persists after browser close
    /// </summary>
    public bool IsPersistent { get; set; }
    
    /// <summary>
    /// Whether this is an anonymous session
    /// </summary>
    public bool IsAnonymous { get; set; }
    
    /// <summary>
    /// Checks if session is valid (not expired)
    /// </summary>
    public bool IsValid => DateTime.UtcNow < ExpiresAt;
    
    /// <summary>
    /// Gets time remaining until expiration
    /// </summary>
    public TimeSpan TimeUntilExpiration => ExpiresAt - DateTime.UtcNow;
}
