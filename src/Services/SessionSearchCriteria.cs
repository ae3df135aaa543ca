/*
 * Carries optional filters for a session search: identity, client and security fields, time
 * windows, flags for terminated and active sessions, and a result cap.
 */
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Criteria for searching sessions
/// </summary>
public class SessionSearchCriteria
{
    public string? UserId { get; set; }
    public string? Username { get; set; }
    public string? IpAddress { get; set; }
    public string? DeviceType { get; set; }
    public string? Browser { get; set; }
    public string? OperatingSystem { get; set; }
    public SessionSecurityLevel? SecurityLevel { get; set; }
    public string? AuthenticationMethod { get; set; }
    public DateTime? CreatedAfter { get; set; }
    public DateTime? CreatedBefore { get; set; }
    public DateTime? LastAccessedAfter { get; set; }
    public DateTime? LastAccessedBefore { get; set; }
    /// <summary>
    /// By default, terminated sessions are excluded, only active ones are requested and results are
    /// capped at 100.
    /// </summary>
    public bool IncludeTerminated { get; set; } = false;
    public bool ActiveOnly { get; set; } = true;
    public int MaxResults { get; set; } = 100;
}
