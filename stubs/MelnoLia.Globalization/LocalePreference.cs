// Stand-in for the maker's MelnoLia.Globalization library (not served): only the members that
// MelnoLia.Auth uses.
namespace MelnoLia.Globalization;

/// <summary>
/// A user's preferred locale and the currency to show amounts in.
/// </summary>
/// <param name="Locale">Culture name, for example "en-GB"</param>
/// <param name="DisplayCurrency">ISO currency code, for example "GBP"</param>
public sealed record LocalePreference(string? Locale, string? DisplayCurrency);

/// <summary>
/// A source of the current user's locale preference.
/// </summary>
public interface ILocalePreferenceSource
{
    /// <summary>
    /// Gets the current user's preference, or null when there is none.
    /// </summary>
    Task<LocalePreference?> GetAsync(CancellationToken ct = default);
}
