// Short example host of MelnoLia.Auth: a Blazor Web App with interactive server rendering that
// joins the library's services and shows each job on a page. It talks to the identity server
// stand-in in stubs/IdentityServer (see the README for the command that starts both).

using MelnoLia.Auth.Example;
using MelnoLia.Auth.Extensions;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Radzen;

var builder = WebApplication.CreateBuilder(args);
// Serves the library's and Radzen's static files when run from the build output in any environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddRadzenComponents();
builder.Services.AddCascadingAuthenticationState();

// The library's services, one instance per circuit.
builder.Services.Configure<AuthOptions>(builder.Configuration.GetSection("Auth"));
builder.Services.AddSingleton(builder.Configuration.GetSection("Passport").Get<PassportOptions>() ?? new PassportOptions());
builder.Services.AddScoped<ITokenService, RealTokenService>();
// AuthApiService's client carries the signed-in user's access token, since logout and
// change-password rely on the client's headers.
builder.Services.AddScoped<IAuthApiService>(sp => new AuthApiService(
    new HttpClient(new BearerTokenHandler(sp) { InnerHandler = new HttpClientHandler() }),
    sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<ILogger<AuthApiService>>()));
builder.Services.AddScoped<RealAuthenticationStateProvider>();
builder.Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<RealAuthenticationStateProvider>());
builder.Services.AddScoped<ISilverAuthenticationStateProvider>(sp => sp.GetRequiredService<RealAuthenticationStateProvider>());
builder.Services.AddScoped<IAuthenticationService, RealAuthenticationService>();
builder.Services.AddScoped<IUserService, RealUserService>();
builder.Services.AddScoped<IPrivacyService, RealPrivacyService>();
builder.Services.AddScoped<ISessionService, RealSessionService>();
builder.Services.AddScoped<IWebAuthnService, RealWebAuthnService>();
builder.Services.AddScoped<IPassportTokenService, PassportTokenService>();
builder.Services.AddScoped(sp => new PassportService(sp.GetRequiredService<Microsoft.JSInterop.IJSRuntime>(),
    new HttpClient(), sp.GetRequiredService<IPassportTokenService>()));
builder.Services.AddScoped<PassportAuthenticationStateProvider>();

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

namespace MelnoLia.Auth.Example
{
    /// <summary>
    /// Puts the signed-in user's access token on each request as a bearer header.
    /// </summary>
    internal sealed class BearerTokenHandler(IServiceProvider services) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Headers.Authorization == null &&
                await services.GetRequiredService<ISilverAuthenticationStateProvider>().GetAccessTokenAsync() is { Length: > 0 } token)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
