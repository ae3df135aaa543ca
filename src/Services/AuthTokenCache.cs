/*
 * Keeps the latest access token and auth cookie for each user ID in a thread-safe dictionary.
 * Reads treat an entry as missing once it was cached more than 24 hours ago. CleanupExpired can be
 * called periodically to drop those old entries, which otherwise stay in memory until they are
 * removed or overwritten.
 */
using System.Collections.Concurrent;

namespace MelnoLia.Auth.Services;

/// <summary>
/// In-memory cache of authentication tokens keyed by user ID.
/// </summary>
public class AuthTokenCache
{
    private readonly ConcurrentDictionary<string, CachedTokenEntry> _cache = new();
    /// <summary>
    /// Age limit counted from CachedAt. It applies both to reads and to CleanupExpired.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    public void CacheTokens(string userId, string accessToken, string authCookie, DateTimeOffset? expiresAt)
    {
        var entry = new CachedTokenEntry
        {
            AccessToken = accessToken,
            AuthCookie = authCookie,
            ExpiresAt = expiresAt,
            CachedAt = DateTimeOffset.UtcNow
        };

        // An existing entry for the user is replaced as a whole, which also restarts its 24-hour
        // window.
        _cache.AddOrUpdate(userId, entry, (_, _) => entry);
    }

    public string? TryGetAccessToken(string userId)
    {
        // Staleness depends only on CachedAt, so the stored token is still returned within the
        // window even if its ExpiresAt has already passed.
        if (_cache.TryGetValue(userId, out var entry) && !IsStale(entry))
            return entry.AccessToken;

        return null;
    }

    public string? TryGetAuthCookie(string userId)
    {
        if (_cache.TryGetValue(userId, out var entry) && !IsStale(entry))
            return entry.AuthCookie;

        return null;
    }

    public void Remove(string userId)
    {
        _cache.TryRemove(userId, out _);
    }

    /// <summary>
    /// Removes entries older than <see cref="MaxAge"/>.
    /// </summary>
    public void CleanupExpired()
    {
        var threshold = DateTimeOffset.UtcNow - MaxAge;
        // ConcurrentDictionary allows removing entries while enumerating it, so this loop does not
        // throw if other threads change the cache at the same time.
        foreach (var kvp in _cache)
        {
            if (kvp.Value.CachedAt < threshold)
                _cache.TryRemove(kvp.Key, out _);
        }
    }

    private static bool IsStale(CachedTokenEntry entry)
    {
        return DateTimeOffset.UtcNow - entry.CachedAt > MaxAge;
    }
}

public class CachedTokenEntry
{
    public string? AccessToken { get; set; }
    public string? AuthCookie { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset CachedAt { get; set; }
}
