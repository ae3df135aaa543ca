/*
 * Drives SessionManagerComponent through listing, ending one session, the statistics dialog and
 * ending the others. The username gets a random eight-character suffix, which keeps these sessions
 * apart from any others the session service holds. The two user agents give one desktop row and
 * one row whose text contains Mobile.
 */
using System.Net;
using Bunit;
using MelnoLia.Auth.Components;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Auth.Tests;

public class SessionComponentTests
{
    [Fact]
    public async Task ManageSessions_ListTerminateAndStatistics()
    {
        var username = "sessions-" + Guid.NewGuid().ToString("N")[..8];
        using var host = new TestHost(new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound))).SignedInAs(username);
        var sessions = host.Services.GetRequiredService<ISessionService>();
        foreach (var agent in new[] { "Mozilla/5.0 (X11; Linux) Chrome/120.0", "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0) Mobile Safari" })
        {
            await sessions.CreateSessionAsync(new CreateSessionRequest { UserId = username, Username = username, IpAddress = "127.0.0.1", UserAgent = agent });
        }
        var cut = host.Render<SessionManagerComponent>();

        cut.WaitForAssertion(() => Assert.Contains("Active Sessions (2)", cut.Markup));
        // Ending the mobile row leaves one session and shows a success alert.
        cut.FindAll("tbody tr").Single(r => r.TextContent.Contains("Mobile")).QuerySelector("button")!.Click();
        cut.WaitForAssertion(() => Assert.Contains("Active Sessions (1)", cut.Markup));
        Assert.Contains("Session terminated successfully", cut.Find(".alert").TextContent);

        // The statistics dialog names the user among its entries, and its footer button closes it.
        cut.FindAll("button").Single(b => b.TextContent.Contains("Statistics")).Click();
        var modal = cut.WaitForElement(".modal");
        Assert.Contains("Sessions terminated today", modal.TextContent);
        Assert.Contains(username, modal.TextContent);
        cut.Find(".modal-footer button").Click();
        Assert.Empty(cut.FindAll(".modal"));

        // The remaining session also counts as another session here, so it is ended and the list
        // becomes empty.
        cut.FindAll("button").Single(b => b.TextContent.Contains("Terminate Other Sessions")).Click();
        cut.WaitForAssertion(() => Assert.Contains("Terminated 1 other sessions", cut.Markup));
        Assert.Contains("No active sessions found", cut.Markup);
    }
}
