using Bunit;
using MelnoLia.Auth.Extensions;
using MelnoLia.Auth.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Radzen;

namespace MelnoLia.Auth.Tests;

/// <summary>
/// A bUnit context with the library's own services joined as a host joins them; only the identity
/// server (a <see cref="FakeServer"/>) and browser storage (a <see cref="FakeBrowser"/>) are doubles.
/// </summary>
internal sealed class TestHost : BunitContext
{
    public FakeBrowser Browser { get; } = new();

    public TestHost(FakeServer server)
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        DefaultWaitTimeout = TimeSpan.FromSeconds(10); // room for a busy machine
        var configuration = TestSupport.Configuration();
        Services.AddLogging();
        Services.AddRadzenComponents();
        Services.AddCascadingAuthenticationState();
        Services.AddSingleton(configuration);
        Services.AddOptions<AuthOptions>();
        Services.AddSingleton<ITokenService, RealTokenService>();
        Services.AddSingleton<IAuthApiService>(sp => new AuthApiService(new HttpClient(server),
            sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<ILogger<AuthApiService>>()));
        Services.AddSingleton(sp => new RealAuthenticationStateProvider(Browser,
            sp.GetRequiredService<ITokenService>(), sp.GetRequiredService<IAuthApiService>(),
            sp.GetRequiredService<ILogger<RealAuthenticationStateProvider>>()));
        Services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<RealAuthenticationStateProvider>());
        Services.AddSingleton<ISilverAuthenticationStateProvider>(sp => sp.GetRequiredService<RealAuthenticationStateProvider>());
        Services.AddSingleton<IAuthenticationService, RealAuthenticationService>();
        Services.AddSingleton<IUserService, RealUserService>();
        Services.AddSingleton<IPrivacyService, RealPrivacyService>();
        Services.AddSingleton<ISessionService, RealSessionService>();
        Services.AddSingleton<IWebAuthnService, RealWebAuthnService>();
    }

    /// <summary>
    /// Stores a valid access token for the user, as a sign-in leaves it in browser storage.
    /// </summary>
    public TestHost SignedInAs(string username, params System.Security.Claims.Claim[] claims)
    {
        Browser.LocalStorage["melnolia_auth_access_token"] = TestSupport.Token(username, extraClaims: claims);
        return this;
    }
}
