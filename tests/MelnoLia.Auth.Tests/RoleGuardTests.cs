/*
 * Renders RoleGuard and RedirectToLogin with bUnit on a host whose server answers 404 to
 * everything. Guard builds a RoleGuard with a comma-separated role list, an Any or All
 * requirement, and a child element with id secret. That lets the tests tell shown content apart
 * from the denial message.
 */
using System.Net;
using System.Security.Claims;
using Bunit;
using MelnoLia.Auth.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Auth.Tests;

public class RoleGuardTests
{
    private static TestHost Host() => new(new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound)));

    private static IRenderedComponent<RoleGuard> Guard(TestHost host, string roles, RoleGuard.RoleRequirement requirement) =>
        host.Render<RoleGuard>(p => p
            .Add(g => g.RequiredRoles, roles)
            .Add(g => g.Requirement, requirement)
            .AddChildContent("<p id=\"secret\">secret</p>"));

    [Fact]
    public void AnyOrAllRoles_DecideWhatIsShown()
    {
        using var manager = Host().SignedInAs("alice", new Claim("role", "Manager"));
        // The space after the comma must be trimmed, or the Manager role claim would not match.
        var any = Guard(manager, "Admin, Manager", RoleGuard.RoleRequirement.Any);
        any.WaitForAssertion(() => Assert.NotNull(any.Find("#secret")));

        var all = Guard(manager, "Admin,Manager", RoleGuard.RoleRequirement.All);
        // With All, only the missing roles are named: the user has Manager, so only Admin is
        // listed, and a signed-in user gets no login link.
        all.WaitForAssertion(() => Assert.Contains("You need all of the following roles: Admin", all.Markup));
        Assert.Empty(all.FindAll("#secret"));
        Assert.Empty(all.FindAll("a[href='/login']"));

        using var plain = Host().SignedInAs("bob");
        var denied = Guard(plain, "Admin,Manager", RoleGuard.RoleRequirement.Any);
        // With Any and no role claim, every required role is listed, joined by a comma and a
        // space.
        denied.WaitForAssertion(() => Assert.Contains("You need one of the following roles: Admin, Manager", denied.Markup));
    }

    [Fact]
    public void SignedOut_IsAskedToLogIn()
    {
        using var host = Host();
        var cut = Guard(host, "Admin", RoleGuard.RoleRequirement.Any);

        cut.WaitForAssertion(() => Assert.Contains("You must be logged in to access this content.", cut.Markup));
        Assert.NotNull(cut.Find("a[href='/login']"));
    }

    [Fact]
    public void RedirectToLogin_CarriesTheReturnUrl()
    {
        using var host = Host();
        host.Render<RedirectToLogin>(p => p.Add(r => r.LoginPath, "/login").Add(r => r.ReturnUrl, "/profile?tab=1"));

        // The return URL is percent-encoded as one query value, so its ? and = do not mix with the
        // login query.
        Assert.EndsWith("/login?returnUrl=%2Fprofile%3Ftab%3D1", host.Services.GetRequiredService<NavigationManager>().Uri);
    }
}
