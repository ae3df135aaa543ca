using MelnoLia.Auth.Services;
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
        var service = new RealUserService(null!, null!, NullLogger<RealUserService>.Instance);

        Assert.Equal(expected, service.ValidatePasswordStrength(password));
    }
}
