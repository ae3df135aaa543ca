/*
 * Checks the privacy features on hosts whose fake server answers 404 to every request, so the
 * results do not depend on any server reply. Two tests render PrivacyControlsComponent with bUnit
 * and drive its analytics toggle, retention select, feature consent and deletion button. The third
 * calls IPrivacyService directly: it checks that audit entries are recorded for the signed-in user
 * with a category, and that a signed-out user gets refusals and empty results.
 */
using System.Net;
using Bunit;
using MelnoLia.Auth.Components;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Auth.Tests;

public class PrivacyTests
{
    private static TestHost Host() => new(new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound)));

    [Fact]
    public void PrivacyControls_SaveTogglesRetentionAndConsents_AndShowTheAuditLog()
    {
        using var host = Host().SignedInAs("alice");
        var cut = host.Render<PrivacyControlsComponent>();
        Assert.Equal("0", cut.WaitForElement("select").GetAttribute("value")); // no expiry: keep indefinitely

        // Each change is saved on its own, and the success message shows the toggle was stored.
        cut.WaitForElement("#analytics").Change(true);
        cut.WaitForAssertion(() => Assert.Contains("Privacy settings updated successfully", cut.Markup));
        cut.Type("select", "90");
        // Choosing 90 days shows an expiry date 90 days from today in long month format.
        cut.WaitForAssertion(() => Assert.Contains(DateTime.UtcNow.AddDays(90).ToString("MMMM dd, yyyy"), cut.Markup));
        cut.Type("#feature-marketing", true);
        cut.Type("select", "0");
        // Going back to 0 clears the expiry, so the retention notice disappears.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Your data retention period expires on", cut.Markup));

        cut.FindAll("button").Single(b => b.TextContent.Contains("View Audit Log")).Click();
        var rows = cut.WaitForElement(".modal tbody").QuerySelectorAll("tr");
        // Four saves (analytics, 90 days, marketing, back to 0) give four rows. The first row
        // holds the final state, so the log is listed newest first.
        Assert.Equal(4, rows.Length);
        Assert.Contains("\"AllowAnalytics\":true", rows[0].TextContent);
        Assert.Contains("\"ConsentedFeatures\":[\"marketing\"]", rows[0].TextContent);
        Assert.Contains("\"DataRetentionExpiry\":null", rows[0].TextContent);
    }

    [Fact]
    public void DeletionRequest_FromTheControls_ShortensRetentionToSevenDays()
    {
        using var host = Host().SignedInAs("alice");
        var cut = host.Render<PrivacyControlsComponent>();

        // The danger-styled button sends the deletion request, and the expected result is a
        // retention expiry seven days from today.
        cut.WaitForElement("button.btn-danger").Click();

        cut.WaitForAssertion(() => Assert.Contains(DateTime.UtcNow.AddDays(7).ToString("MMMM dd, yyyy"), cut.Markup));
    }

    [Fact]
    public async Task PrivacyService_RecordsRequestsPerUserByCategory()
    {
        using var alice = Host().SignedInAs("alice");
        using var signedOut = Host();
        var service = alice.Services.GetRequiredService<IPrivacyService>();

        // The calls run in a known order and are then sorted by Timestamp. For the last three
        // calls, only the action text decides the category: a consent, a privacy-settings entry
        // and a general entry.
        Assert.True(await service.RequestDataDeletionAsync());
        await service.LogPrivacyActionAsync("Consent given", "marketing");
        await service.LogPrivacyActionAsync("Privacy export settings", "");
        await service.LogPrivacyActionAsync("Signed in", "");

        var log = await service.GetAuditLogAsync();
        Assert.Equal(new[] { AuditCategory.DataDeletion, AuditCategory.Consent, AuditCategory.PrivacySettings, AuditCategory.General },
            log.OrderBy(e => e.Timestamp).Select(e => e.Category));
        Assert.All(log, e => Assert.Equal("id-alice", e.UserId));

        var anonymous = signedOut.Services.GetRequiredService<IPrivacyService>();
        // With no signed-in user, the deletion request returns false, export yields null and the
        // audit log is empty.
        Assert.False(await anonymous.RequestDataDeletionAsync());
        Assert.Null(await anonymous.ExportUserDataAsync());
        Assert.Empty(await anonymous.GetAuditLogAsync());
    }
}
