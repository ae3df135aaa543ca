/*
 * Reads the current user's "locale_settings" claim, parses its JSON with web defaults, and returns
 * the locale and display currency as a LocalePreference. A missing claim, an empty claim, a JSON
 * "null", or any exception all yield null.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Authorization;
using MelnoLia.Auth.Models;
using MelnoLia.Globalization;

namespace MelnoLia.Auth.Services;

public sealed class ClaimsLocalePreferenceSource : ILocalePreferenceSource
{
    private readonly AuthenticationStateProvider _auth;
    public ClaimsLocalePreferenceSource(AuthenticationStateProvider auth) => _auth = auth;

    public async Task<LocalePreference?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            var state = await _auth.GetAuthenticationStateAsync();
            var json = state.User.FindFirst("locale_settings")?.Value;
            if (string.IsNullOrWhiteSpace(json)) return null;

            var settings = JsonSerializer.Deserialize<LocaleSettings>(
                json, new JsonSerializerOptions(JsonSerializerDefaults.Web)
                { PropertyNameCaseInsensitive = true });

            // The catch below also swallows JSON parse errors, so a malformed claim behaves like
            // an absent one.
            return settings is null ? null : new LocalePreference(settings.Locale, settings.DisplayCurrency);
        }
        catch { return null; }
    }
}
