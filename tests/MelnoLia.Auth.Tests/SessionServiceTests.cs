/*
 * Tests RealSessionService directly, with an eight-hour SessionTimeout in AuthOptions. Create and
 * Validate wrap the service's request objects with fixed defaults (loopback address, one user
 * agent, password method), and Create fails the test when creation does not succeed. Fresh ids
 * from NewUser keep each test's sessions apart. The tests cover device parsing, per-level
 * timeouts, eviction at the concurrent limit, the order of validation checks, user-agent checks by
 * level, extension, termination, search with cleanup, and statistics.
 */
using MelnoLia.Auth.Extensions;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace MelnoLia.Auth.Tests;

/// <summary>
/// The service keeps its sessions in static storage, so every test uses user ids of its own.
/// </summary>
public class SessionServiceTests
{
    private const string Chrome = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 Chrome/120.0 Safari/537.36";
    private const string Firefox = "Mozilla/5.0 (Windows NT 10.0; rv:120.0) Gecko/20100101 Firefox/120.0";

    private readonly RealSessionService _service = new(NullLogger<RealSessionService>.Instance,
        Options.Create(new AuthOptions { SessionTimeout = TimeSpan.FromHours(8) }));

    private static string NewUser() => "user-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns the stored session. A negative timeout such as -1 ms creates a session that is
    /// already past its expiry yet still starts active.
    /// </summary>
    private async Task<UserSession> Create(string userId, SessionSecurityLevel level = SessionSecurityLevel.Normal,
        string ip = "127.0.0.1", string agent = Chrome, TimeSpan? timeout = null)
    {
        var result = await _service.CreateSessionAsync(new CreateSessionRequest
        {
            UserId = userId, Username = userId, IpAddress = ip, UserAgent = agent,
            AuthenticationMethod = "Password", SecurityLevel = level, CustomTimeout = timeout
        });
        Assert.True(result.Success, result.ErrorMessage);
        return result.Session!;
    }

    /// <summary>
    /// The defaults match Create's, so a plain call validates from the same address and agent the
    /// session was created with.
    /// </summary>
    private Task<ValidateSessionResult> Validate(UserSession session, string ip = "127.0.0.1", string agent = Chrome,
        SessionSecurityLevel? level = null) =>
        _service.ValidateSessionAsync(new ValidateSessionRequest
        {
            SessionId = session.SessionId, IpAddress = ip, UserAgent = agent, RequiredSecurityLevel = level
        });

    [Fact]
    public async Task CreateSession_ReadsTheDeviceAndSetsTheLevelTimeout()
    {
        var session = await Create(NewUser(), agent: Firefox);

        Assert.True(session.IsActive);
        Assert.Equal("Desktop", session.DeviceType);
        Assert.Equal("Mozilla Firefox", session.Browser);
        Assert.Equal("Windows", session.OperatingSystem);
        // Normal level takes the eight-hour default, and the range allows up to a second between
        // the two timestamps.
        Assert.InRange(session.ExpiresAt - session.CreatedAt, TimeSpan.FromHours(8) - TimeSpan.FromSeconds(1), TimeSpan.FromHours(8));
        var admin = await Create(NewUser(), SessionSecurityLevel.Administrator);
        // Administrator level gets exactly two hours, whatever the configured default.
        Assert.Equal(TimeSpan.FromHours(2), admin.ExpiresAt - admin.CreatedAt);
    }

    [Fact]
    public async Task ReachingTheLimit_EvictsTheLeastRecentlyUsedSession()
    {
        var userId = NewUser();
        // Administrator level allows two concurrent sessions, as the third creation below shows.
        var first = await Create(userId, SessionSecurityLevel.Administrator);
        var second = await Create(userId, SessionSecurityLevel.Administrator);
        await Validate(first); // first is now the most recently used

        // This third session forces an eviction. second was last used when it was created, which
        // is earlier than first's validation, so second goes.
        var third = await Create(userId, SessionSecurityLevel.Administrator);

        var active = await _service.GetUserSessionsAsync(userId);
        Assert.Equal(new[] { first.SessionId, third.SessionId }.OrderBy(x => x), active.Select(s => s.SessionId).OrderBy(x => x));
        Assert.False(second.IsActive);
        Assert.Equal("Concurrent session limit exceeded - terminated oldest session", second.TerminationReason);
        // With two active sessions the Administrator limit counts as reached, but the Normal limit
        // does not.
        Assert.True(await _service.HasExceededConcurrentSessionLimitAsync(userId, SessionSecurityLevel.Administrator));
        Assert.False(await _service.HasExceededConcurrentSessionLimitAsync(userId, SessionSecurityLevel.Normal));

        // An expired session not yet marked inactive is not the one evicted
        var stale = await Create(userId = NewUser(), SessionSecurityLevel.Administrator, timeout: TimeSpan.FromMilliseconds(-1));
        var live = await Create(userId, SessionSecurityLevel.Administrator);
        await Create(userId, SessionSecurityLevel.Administrator);
        await Create(userId, SessionSecurityLevel.Administrator);
        Assert.True(stale.IsActive);
        Assert.False(live.IsActive);
    }

    [Fact]
    public async Task Validation_ReportsTheFirstFailedCheckInOrder()
    {
        var userId = NewUser();

        var missing = await _service.ValidateSessionAsync(new ValidateSessionRequest { SessionId = "none" });
        // An unknown id fails first, with NotFound.
        Assert.Equal(SessionValidationFailureReason.NotFound, missing.FailureReason);

        var expired = await Create(userId, timeout: TimeSpan.FromMilliseconds(-1));
        // This session is both expired and locked. Expired is reported ahead of Locked, and that
        // failure ends the session, so the next call reports Terminated.
        await _service.LockSessionAsync(expired.SessionId, "test");
        Assert.Equal(SessionValidationFailureReason.Expired, (await Validate(expired)).FailureReason);
        Assert.Equal(SessionValidationFailureReason.Terminated, (await Validate(expired)).FailureReason);

        var locked = await Create(userId);
        await _service.LockSessionAsync(locked.SessionId, "suspicious");
        // Locked is checked before the address, so a new IP still reports Locked.
        Assert.Equal(SessionValidationFailureReason.Locked, (await Validate(locked, ip: "10.9.9.9")).FailureReason);
        Assert.True(await _service.UnlockSessionAsync(locked.SessionId, "admin"));
        // Unlock succeeds once, and unlocking an already unlocked session returns false.
        Assert.False(await _service.UnlockSessionAsync(locked.SessionId, "admin"));

        // A new IP and a new agent together report IpAddressMismatch, so the address is checked
        // first. This session ends with exactly one suspicious activity, scored 40.
        var moved = await Validate(locked, ip: "10.9.9.9", agent: Firefox);
        Assert.Equal(SessionValidationFailureReason.IpAddressMismatch, moved.FailureReason);
        var suspicious = await _service.GetSessionActivitiesAsync(locked.SessionId,
            activityTypes: new List<SessionActivityType> { SessionActivityType.SuspiciousActivity });
        Assert.Equal(40, Assert.Single(suspicious).RiskScore);

        // A Normal session fails the policy check when Elevated is required.
        Assert.Equal(SessionValidationFailureReason.PolicyViolation,
            (await Validate(locked, level: SessionSecurityLevel.Elevated)).FailureReason);

        // On the original address the changed agent passes at Normal level. AccessCount is 2 after
        // these four validations, so not every failed one adds to it.
        var ok = await Validate(locked, agent: Firefox);
        Assert.True(ok.IsValid);
        Assert.Equal(2, ok.Session!.AccessCount);
    }

    [Fact]
    public async Task BrowserChange_FailsOnlyForHighSecuritySessions()
    {
        var userId = NewUser();
        var normal = await Create(userId);
        var admin = await Create(userId, SessionSecurityLevel.Administrator);

        // A changed agent passes at Normal level but fails with UserAgentMismatch at Administrator
        // level. DetectSuspiciousActivityAsync still flags the change for the Normal session.
        Assert.True((await Validate(normal, agent: Firefox)).IsValid);
        Assert.Equal(SessionValidationFailureReason.UserAgentMismatch, (await Validate(admin, agent: Firefox)).FailureReason);
        Assert.True(await _service.DetectSuspiciousActivityAsync(normal.SessionId, "127.0.0.1", Firefox));
    }

    [Fact]
    public async Task NearExpiry_ValidationAutoExtends_AndExtendAddsToTheExpiry()
    {
        // Ten minutes left counts as near expiry, so the first validation extends the session to
        // more than seven hours out.
        var session = await Create(NewUser(), timeout: TimeSpan.FromMinutes(10));

        var result = await Validate(session);
        Assert.True(result.WasExtended);
        // The asserts read the returned object, so the service updates that same instance.
        Assert.True(session.ExpiresAt > DateTime.UtcNow.AddHours(7));

        var before = session.ExpiresAt;
        Assert.True(await _service.ExtendSessionAsync(session.SessionId, TimeSpan.FromHours(2)));
        // Extension adds to the current expiry, not to now: exactly before plus two hours.
        Assert.Equal(before.AddHours(2), session.ExpiresAt);
    }

    [Fact]
    public async Task Terminate_AllButOne_AndSecondTerminateFails()
    {
        var userId = NewUser();
        var keep = await Create(userId);
        var a = await Create(userId);
        await Create(userId);

        // Ending all but keep returns 2. A session already ended can't be ended again, and exactly
        // two SessionTerminated activities are logged for the user.
        Assert.Equal(2, await _service.TerminateAllUserSessionsAsync(userId, "bye", keep.SessionId));
        Assert.Equal(keep.SessionId, Assert.Single(await _service.GetUserSessionsAsync(userId)).SessionId);
        Assert.False(await _service.TerminateSessionAsync(new TerminateSessionRequest { SessionId = a.SessionId, Reason = "again" }));
        var terminated = await _service.GetSessionActivitiesAsync(userId: userId,
            activityTypes: new List<SessionActivityType> { SessionActivityType.SessionTerminated });
        Assert.Equal(2, terminated.Count);
    }

    [Fact]
    public async Task Search_FiltersAndCleanupMarksExpiredSessions()
    {
        var userId = NewUser();
        var chrome = await Create(userId, ip: "127.0.0.2");
        await Create(userId, agent: Firefox);
        var expired = await Create(userId, timeout: TimeSpan.FromMilliseconds(-1));

        // The lowercase browser text still matches. Search is active-only by default and leaves
        // out the session past its expiry even before cleanup marks it, so two of three remain.
        var found = await _service.SearchSessionsAsync(new SessionSearchCriteria { UserId = userId, Browser = "chrome" });
        Assert.Equal(chrome.SessionId, Assert.Single(found).SessionId);
        Assert.Equal(2, (await _service.SearchSessionsAsync(new SessionSearchCriteria { UserId = userId })).Count);
        Assert.Equal(3, (await _service.SearchSessionsAsync(new SessionSearchCriteria { UserId = userId, ActiveOnly = false })).Count);

        // The check is at least one, because expired sessions from other tests share the storage
        // and may be cleaned in the same pass.
        Assert.True(await _service.CleanupExpiredSessionsAsync() >= 1);
        Assert.False(expired.IsActive);
        Assert.Equal("Session expired during cleanup", expired.TerminationReason);
    }

    [Fact]
    public async Task Statistics_CountTodaysSessionsAndUsers()
    {
        var userId = NewUser();
        var session = await Create(userId);
        await Create(userId, agent: "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) Mobile Safari");
        await _service.TerminateSessionAsync(new TerminateSessionRequest { SessionId = session.SessionId, Reason = "done" });

        // Statistics cover every session in the shared storage, so the counts below are checked
        // only as lower bounds.
        var stats = await _service.GetSessionStatisticsAsync();

        Assert.True(stats.ActiveSessionCount >= 1);
        Assert.True(stats.SessionsCreatedToday >= 2);
        Assert.True(stats.SessionsTerminatedToday >= 1);
        Assert.True(stats.SessionsByDeviceType.ContainsKey("Mobile"));
        Assert.True(stats.AverageSessionDuration >= 0);
        // MostActiveUsers must already be ordered by ActivitiesToday, highest first.
        Assert.Equal(stats.MostActiveUsers.OrderByDescending(u => u.ActivitiesToday), stats.MostActiveUsers);
    }
}
