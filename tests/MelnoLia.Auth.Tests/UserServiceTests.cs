/*
 * Tests password strength rules directly and checks that a password change is refused without any
 * request when the user is signed out or the new password is weak, then succeeds for a signed-in
 * user with a strong one.
 */
using System.Net;
using MelnoLia.Auth.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelnoLia.Auth.Tests;

public class UserServiceTests
{
    [Theory]
    [InlineData("Passw0rd!", true)]
    [InlineData("Pa0!abc", false)]      // seven characters
    [InlineData("password1!", false)]   // no uppercase
    [InlineData("PASSWORD1!", false)]   // no lowercase
    [InlineData("Password!!", false)]   // no digit
    [InlineData("Password12", false)]   // no special character
    [InlineData("Password1-", false)]   // '-' is not in the special set
    [InlineData("   ", false)]
    public void PasswordStrength_NeedsLengthAndEveryCharacterClass(string password, bool expected)
    {
        // Both leading dependencies are null, so any use of them by the strength check would
        // throw.
        var service = new RealUserService(null!, null!, NullLogger<RealUserService>.Instance);

        Assert.Equal(expected, service.ValidatePasswordStrength(password));
    }

    [Fact]
    public async Task ChangePassword_WeakOrSignedOut_NeverReachesTheServer()
    {
        var server = new FakeServer((_, _) => FakeServer.Json(HttpStatusCode.OK, "{}"));
        using var signedOut = new TestHost(server);
        // Both hosts share one server, so its request list covers calls from either.
        using var signedIn = new TestHost(server).SignedInAs("alice");

        Assert.False(await signedOut.Services.GetRequiredService<IUserService>().ChangePasswordAsync("Old!Passw0rd", "N3w!Passw0rd"));
        Assert.False(await signedIn.Services.GetRequiredService<IUserService>().ChangePasswordAsync("Old!Passw0rd", "weak"));
        // Checked before the successful change, which is the first call allowed to reach the
        // server.
        Assert.Empty(server.Requests);
        Assert.True(await signedIn.Services.GetRequiredService<IUserService>().ChangePasswordAsync("Old!Passw0rd", "N3w!Passw0rd"));
    }
}
