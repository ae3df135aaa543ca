/*
 * Shows the signed-in user's sessions in a table and lets them end other sessions, extend the
 * current one and open a statistics panel. OnInitializedAsync first resolves the user through
 * AuthService, then loads the list from SessionService, then starts a 30-second refresh timer. The
 * order matters because LoadSessions skips the service whenever currentUserId is empty. Each
 * action handler sets a busy flag, calls the session service, reloads the list and writes one
 * shared status message, which the render shows as an alert. Dispose stops the timer so no refresh
 * runs after the component is removed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;

namespace MelnoLia.Auth.Components;

public partial class SessionManagerComponent : ComponentBase, IDisposable
{
    /// <summary>
    /// AuthService is used only to learn who is signed in; every session read, change and limit
    /// lookup goes through SessionService.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private IAuthenticationService AuthService { get; set; } = null!;
    [Inject] private ISessionService SessionService { get; set; } = null!;

    /// <summary>
    /// Each load replaces this list rather than changing it. It becomes empty for anonymous users
    /// and after a failed load.
    /// </summary>
    private List<UserSession> sessions = new();
    private SessionStatistics? statistics;
    /// <summary>
    /// Compared with each row's SessionId to pick the highlighted row and to choose between its
    /// Extend and Terminate buttons. It stays empty until LoadCurrentUser finds an authenticated
    /// user.
    /// </summary>
    private string currentSessionId = "";
    /// <summary>
    /// The key passed to GetUserSessionsAsync and TerminateAllUserSessionsAsync. An empty value is
    /// treated as anonymous.
    /// </summary>
    private string currentUserId = "";
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the spinner
    /// rather than an empty table.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// isTerminating and isExtending disable the matching buttons while a call runs. Each is reset
    /// in a finally block, so an exception cannot leave the buttons disabled.
    /// </summary>
    private bool isTerminating;
    private bool isExtending;
    private bool showStatistics;
    private bool autoRefresh = true;
    /// <summary>
    /// One message slot shared by every action, so the latest outcome replaces any earlier one. An
    /// empty string hides the alert, and isError picks its colour.
    /// </summary>
    private string statusMessage = "";
    private bool isError;
    /// <summary>
    /// A null value means no refresh is scheduled. StartAutoRefresh relies on this to avoid
    /// creating a second timer.
    /// </summary>
    private System.Threading.Timer? refreshTimer;

    /// <summary>
    /// The table rows reuse sequence numbers 22 to 83 on every loop pass. No key is set, so the
    /// diff matches rows to earlier rows by their position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, "<div class=\"card-header bg-primary text-white\"><h5 class=\"mb-0\"><i class=\"bi bi-person-lines-fill\"></i> Session Management</h5></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");

        // While loading, the spinner replaces the whole card body, including the status alert.
        if (isLoading)
        {
            builder.AddMarkupContent(5, "<div class=\"text-center p-4\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading sessions...</span></div></div>");
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex justify-content-between align-items-center mb-3");
            builder.OpenElement(8, "h6");
            builder.AddContent(9, "Active Sessions (");
            builder.AddContent(10, sessions.Count);
            builder.AddContent(11, ")");
            builder.CloseElement();
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn btn-sm btn-outline-primary");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshSessions));
            builder.AddMarkupContent(15, "<i class=\"bi bi-arrow-clockwise\"></i> Refresh");
            builder.CloseElement();
            builder.CloseElement();

            if (sessions.Any())
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "table-responsive");
                builder.OpenElement(18, "table");
                builder.AddAttribute(19, "class", "table table-sm table-hover");
                builder.AddMarkupContent(20, "<thead class=\"table-light\"><tr><th>Session</th><th>Device</th><th>Location</th><th>Last Activity</th><th>Security</th><th>Actions</th></tr></thead>");
                builder.OpenElement(21, "tbody");

                // Newest activity comes first. The sort happens only at render, so the stored list
                // keeps the order the service returned.
                foreach (var session in sessions.OrderByDescending(s => s.LastAccessedAt))
                {
                    var isCurrent = session.SessionId == currentSessionId;

                    builder.OpenElement(22, "tr");
                    builder.AddAttribute(23, "class", isCurrent ? "table-success" : "");

                    // Session column
                    builder.OpenElement(24, "td");
                    builder.OpenElement(25, "div");
                    builder.AddAttribute(26, "class", "d-flex flex-column");
                    builder.OpenElement(27, "small");
                    builder.AddAttribute(28, "class", "text-muted");
                    // Only the first 12 characters of the id are shown, followed by an ellipsis.
                    builder.AddContent(29, session.SessionId.Substring(0, 12));
                    builder.AddContent(30, "...");
                    builder.CloseElement();
                    if (isCurrent)
                    {
                        builder.AddMarkupContent(31, "<span class=\"badge bg-success\">Current Session</span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    // Device column
                    builder.OpenElement(32, "td");
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "d-flex flex-column");
                    builder.OpenElement(35, "span");
                    builder.AddContent(36, GetDeviceIcon(session.DeviceType));
                    builder.AddContent(37, " ");
                    builder.AddContent(38, session.DeviceType);
                    builder.CloseElement();
                    builder.OpenElement(39, "small");
                    builder.AddAttribute(40, "class", "text-muted");
                    builder.AddContent(41, session.Browser);
                    builder.CloseElement();
                    builder.OpenElement(42, "small");
                    builder.AddAttribute(43, "class", "text-muted");
                    builder.AddContent(44, session.OperatingSystem);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // Location column
                    builder.OpenElement(45, "td");
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "d-flex flex-column");
                    builder.OpenElement(48, "span");
                    // A null address is displayed as "Unknown"; an empty location line is left
                    // out.
                    builder.AddContent(49, session.IpAddress ?? "Unknown");
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(session.Location))
                    {
                        builder.OpenElement(50, "small");
                        builder.AddAttribute(51, "class", "text-muted");
                        builder.AddContent(52, session.Location);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    // Last activity column
                    builder.OpenElement(53, "td");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "d-flex flex-column");
                    builder.OpenElement(56, "span");
                    // Shown exactly as stored. GetTimeAgo measures the same value against
                    // DateTime.UtcNow.
                    builder.AddContent(57, session.LastAccessedAt.ToString("yyyy-MM-dd HH:mm"));
                    builder.CloseElement();
                    builder.OpenElement(58, "small");
                    builder.AddAttribute(59, "class", "text-muted");
                    builder.AddContent(60, GetTimeAgo(session.LastAccessedAt));
                    builder.CloseElement();
                    builder.OpenElement(61, "small");
                    builder.AddAttribute(62, "class", "text-success");
                    builder.AddContent(63, session.AccessCount);
                    builder.AddContent(64, " accesses");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // Security column
                    builder.OpenElement(65, "td");
                    builder.OpenElement(66, "span");
                    // The badge colour comes from GetSecurityLevelClass, and the level name is the
                    // badge text.
                    builder.AddAttribute(67, "class", "badge " + GetSecurityLevelClass(session.SecurityLevel));
                    builder.AddContent(68, session.SecurityLevel);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(session.AuthenticationMethod))
                    {
                        builder.AddMarkupContent(69, "<br>");
                        builder.OpenElement(70, "small");
                        builder.AddAttribute(71, "class", "text-muted");
                        builder.AddContent(72, session.AuthenticationMethod);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Actions column
                    builder.OpenElement(73, "td");
                    // The foreach variable is a fresh variable on each pass, so each button's
                    // lambda targets its own row's SessionId.
                    if (!isCurrent)
                    {
                        builder.OpenElement(74, "button");
                        builder.AddAttribute(75, "class", "btn btn-sm btn-outline-danger");
                        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TerminateSession(session.SessionId)));
                        builder.AddAttribute(77, "disabled", isTerminating);
                        builder.AddMarkupContent(78, "<i class=\"bi bi-x-circle\"></i> Terminate");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(79, "button");
                        builder.AddAttribute(80, "class", "btn btn-sm btn-outline-warning");
                        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExtendSession(session.SessionId)));
                        builder.AddAttribute(82, "disabled", isExtending);
                        builder.AddMarkupContent(83, "<i class=\"bi bi-clock\"></i> Extend");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // This footer, including Terminate Other Sessions, is rendered only when at least
                // one session is listed.
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "row mt-3");

                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "col-md-6");
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "d-flex gap-2");
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "btn btn-outline-warning btn-sm");
                builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TerminateOtherSessions));
                builder.AddAttribute(93, "disabled", isTerminating);
                builder.AddMarkupContent(94, "<i class=\"bi bi-power\"></i> Terminate Other Sessions");
                builder.CloseElement();
                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "class", "btn btn-outline-info btn-sm");
                builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowStatistics));
                builder.AddMarkupContent(98, "<i class=\"bi bi-graph-up\"></i> Statistics");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "col-md-6");
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "small text-muted text-end");
                builder.OpenElement(103, "div");
                builder.AddContent(104, "Session limit: ");
                // Always shows the limit for the Normal level, whatever levels the listed sessions
                // have.
                builder.AddContent(105, GetSessionLimit());
                builder.CloseElement();
                builder.OpenElement(106, "div");
                builder.AddContent(107, "Auto-refresh: ");
                builder.AddContent(108, autoRefresh ? "On" : "Off");
                builder.AddContent(109, " ");
                builder.OpenElement(110, "button");
                builder.AddAttribute(111, "class", "btn btn-link btn-sm p-0 ms-1");
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoRefresh));
                builder.OpenElement(113, "i");
                builder.AddAttribute(114, "class", "bi bi-" + (autoRefresh ? "pause" : "play") + "-circle");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(115, "<div class=\"text-center p-4\"><i class=\"bi bi-exclamation-circle text-warning\" style=\"font-size: 3rem;\"></i><p class=\"text-muted mt-2\">No active sessions found</p></div>");
            }

            // The close button only clears the message. The EventCallback then re-renders, which
            // hides the alert.
            if (!string.IsNullOrEmpty(statusMessage))
            {
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "alert " + (isError ? "alert-danger" : "alert-success") + " mt-3 alert-dismissible fade show");
                builder.AddContent(118, statusMessage);
                builder.OpenElement(119, "button");
                builder.AddAttribute(120, "type", "button");
                builder.AddAttribute(121, "class", "btn-close");
                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { statusMessage = string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();

        // Rendered outside the card. ShowChanged lets the child close itself by passing false
        // back.
        if (showStatistics)
        {
            builder.OpenComponent<SessionStatisticsComponent>(123);
            builder.AddComponentParameter(124, "Statistics", statistics);
            builder.AddComponentParameter(125, "Show", showStatistics);
            builder.AddComponentParameter(126, "ShowChanged", EventCallback.Factory.Create<bool>(this, value => { showStatistics = value; }));
            builder.CloseComponent();
        }

        // The style block is emitted again on every render.
        builder.AddMarkupContent(127, "<style>\n    .table-hover tbody tr:hover {\n        background-color: rgba(0, 0, 0, 0.05);\n    }\n\n    .card-header {\n        border-bottom: 2px solid rgba(255, 255, 255, 0.2);\n    }\n</style>");
    }

    /// <summary>
    /// LoadCurrentUser must finish first, because LoadSessions decides from currentUserId whether
    /// to call the service.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadCurrentUser();
        await LoadSessions();
        StartAutoRefresh();
    }

    /// <summary>
    /// Uses Identity.Name as the user id. A null name leaves currentUserId empty, so the user is
    /// treated as anonymous.
    /// </summary>
    private async Task LoadCurrentUser()
    {
        var authState = await AuthService.GetAuthenticationStateAsync();
        if (authState?.User?.Identity?.IsAuthenticated == true)
        {
            currentUserId = authState.User.Identity.Name ?? "";
            // The same fixed string is set for every authenticated user. Only a row whose
            // SessionId equals it is marked current and offered Extend.
            currentSessionId = "current_session_placeholder";
        }
    }

    private async Task LoadSessions()
    {
        // Anonymous users get an empty list with no service call and no error; the spinner is
        // cleared, as after a load.
        if (string.IsNullOrEmpty(currentUserId))
        {
            sessions = new List<UserSession>();
            isLoading = false;
            return;
        }

        // No render happens between this line and the awaited call unless a caller triggers one. A
        // refresh after the first load therefore keeps showing the old table.
        isLoading = true;
        try
        {
            // On success the previous message is cleared. On failure the old rows are dropped, so
            // the table shows "No active sessions found" under the error alert.
            sessions = await SessionService.GetUserSessionsAsync(currentUserId);
            statusMessage = "";
            isError = false;
        }
        catch (Exception ex)
        {
            statusMessage = $"Error loading sessions: {ex.Message}";
            isError = true;
            sessions = new();
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// StateHasChanged shows the reloaded list at once. The click's EventCallback renders once more
    /// after this task completes.
    /// </summary>
    private async Task RefreshSessions()
    {
        await LoadSessions();
        StateHasChanged();
    }

    /// <summary>
    /// Sends a non-forced request with a fixed reason. A false result and an exception both leave
    /// the list untouched and report an error.
    /// </summary>
    private async Task TerminateSession(string sessionId)
    {
        isTerminating = true;
        try
        {
            var request = new TerminateSessionRequest
            {
                SessionId = sessionId,
                Reason = "Manually terminated by user",
                IsForced = false
            };

            var success = await SessionService.TerminateSessionAsync(request);
            if (success)
            {
                // The list is reloaded only on success, so after a failure the row stays until the
                // next refresh. It is reloaded before the message is set, since a load clears it.
                await LoadSessions();
                statusMessage = "Session terminated successfully";
                isError = false;
            }
            else
            {
                statusMessage = "Failed to terminate session";
                isError = true;
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error terminating session: {ex.Message}";
            isError = true;
        }
        finally
        {
            isTerminating = false;
        }
    }

    /// <summary>
    /// Passes currentSessionId along with the user id, and the message reports the returned count
    /// as other sessions. The list is reloaded whatever the count, so a result of 0 shows
    /// "Terminated 0 other sessions".
    /// </summary>
    private async Task TerminateOtherSessions()
    {
        isTerminating = true;
        try
        {
            // If this call throws, the reload is skipped and the table keeps its previous rows.
            var count = await SessionService.TerminateAllUserSessionsAsync(
                currentUserId,
                "Other sessions terminated by user",
                currentSessionId);

            await LoadSessions();
            statusMessage = $"Terminated {count} other sessions";
            isError = false;
        }
        catch (Exception ex)
        {
            statusMessage = $"Error terminating other sessions: {ex.Message}";
            isError = true;
        }
        finally
        {
            isTerminating = false;
        }
    }

    /// <summary>
    /// Asks the service to extend the session by a fixed two hours. As with termination, the list
    /// is reloaded only when the service returns true.
    /// </summary>
    private async Task ExtendSession(string sessionId)
    {
        isExtending = true;
        try
        {
            var success = await SessionService.ExtendSessionAsync(sessionId, TimeSpan.FromHours(2));
            if (success)
            {
                await LoadSessions();
                statusMessage = "Session extended successfully";
                isError = false;
            }
            else
            {
                statusMessage = "Failed to extend session";
                isError = true;
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error extending session: {ex.Message}";
            isError = true;
        }
        finally
        {
            isExtending = false;
        }
    }

    /// <summary>
    /// If the fetch throws, showStatistics keeps its value, so a closed panel stays closed and
    /// statistics keeps its earlier data.
    /// </summary>
    private async Task ShowStatistics()
    {
        try
        {
            statistics = await SessionService.GetSessionStatisticsAsync();
            showStatistics = true;
        }
        catch (Exception ex)
        {
            statusMessage = $"Error loading statistics: {ex.Message}";
            isError = true;
        }
    }

    /// <summary>
    /// Flips the flag and starts or stops the timer to match. The footer text and the pause or play
    /// icon follow autoRefresh on the next render.
    /// </summary>
    private void ToggleAutoRefresh()
    {
        autoRefresh = !autoRefresh;
        if (autoRefresh)
        {
            StartAutoRefresh();
        }
        else
        {
            StopAutoRefresh();
        }
    }

    /// <summary>
    /// The first tick fires 30 seconds after start, then one fires every 30 seconds. Timer
    /// callbacks run on a thread-pool thread. InvokeAsync moves the load and StateHasChanged onto
    /// the component's dispatcher, where rendering must happen. Load errors are caught inside
    /// LoadSessions and show up as the status alert.
    /// </summary>
    private void StartAutoRefresh()
    {
        if (autoRefresh && refreshTimer == null)
        {
            refreshTimer = new System.Threading.Timer(async _ =>
            {
                await InvokeAsync(async () =>
                {
                    await LoadSessions();
                    StateHasChanged();
                });
            }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// Setting the field back to null lets a later StartAutoRefresh create a new timer. Calling
    /// this twice is harmless because of the null-conditional dispose.
    /// </summary>
    private void StopAutoRefresh()
    {
        refreshTimer?.Dispose();
        refreshTimer = null;
    }

    /// <summary>
    /// Matching ignores case through ToLower, so "Mobile" gives the phone icon. A null or
    /// unrecognised type falls through to the laptop icon.
    /// </summary>
    private static string GetDeviceIcon(string? deviceType)
    {
        return deviceType?.ToLower() switch
        {
            "mobile" => "📱",
            "tablet" => "📲",
            "desktop" => "🖥️",
            _ => "💻"
        };
    }

    /// <summary>
    /// SuperAdministrator, Administrator and Elevated get their own colours; any other level,
    /// Normal included, gets bg-secondary.
    /// </summary>
    private static string GetSecurityLevelClass(SessionSecurityLevel level)
    {
        return level switch
        {
            SessionSecurityLevel.SuperAdministrator => "bg-danger",
            SessionSecurityLevel.Administrator => "bg-warning",
            SessionSecurityLevel.Elevated => "bg-info",
            _ => "bg-secondary"
        };
    }

    /// <summary>
    /// Each unit is truncated, not rounded. For example, 90 minutes has TotalMinutes 90, which is
    /// not below 60, and TotalHours 1.5, which is below 24, so the result is "1 hr ago". Three days
    /// gives "3 days ago", and eight days gives the plain date. A time in the future has a negative
    /// span and shows "Just now".
    /// </summary>
    private static string GetTimeAgo(DateTime dateTime)
    {
        var timeSpan = DateTime.UtcNow - dateTime;

        if (timeSpan.TotalMinutes < 1)
            return "Just now";
        if (timeSpan.TotalMinutes < 60)
            return $"{(int)timeSpan.TotalMinutes} min ago";
        if (timeSpan.TotalHours < 24)
            return $"{(int)timeSpan.TotalHours} hr ago";
        if (timeSpan.TotalDays < 7)
            return $"{(int)timeSpan.TotalDays} days ago";

        return dateTime.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Called on every render that draws the footer, so the service is asked each time rather than
    /// the value being cached.
    /// </summary>
    private int GetSessionLimit()
    {
        return SessionService.GetConcurrentSessionLimit(SessionSecurityLevel.Normal);
    }

    /// <summary>
    /// Stopping the timer here prevents a tick from loading data or rendering after the component
    /// is gone.
    /// </summary>
    public void Dispose()
    {
        StopAutoRefresh();
    }
}
