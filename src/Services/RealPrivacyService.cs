/*
 * Keeps a per-instance audit trail of privacy actions for whichever user the authentication
 * service reports as current, and answers settings, export, audit and deletion requests from it.
 * Each public method first resolves that user; without one it logs a warning and returns null,
 * false or an empty list. Settings updates, export requests and deletion requests append an entry
 * through LogPrivacyActionAsync, which derives a category from the action text. Export and audit
 * reads filter the one shared list by user id. Each public method catches and logs its exceptions
 * rather than letting them escape.
 */
using MelnoLia.Auth.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Linq;
using System.Text;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Implementation of IPrivacyService that keeps an in-memory audit log of privacy actions.
/// </summary>
public class RealPrivacyService : IPrivacyService
{
    private readonly IAuthenticationService _authService;
    private readonly IAuthApiService _authApiService;
    private readonly ILogger<RealPrivacyService> _logger;
    /// <summary>
    /// Entries for all users share this list, and readers filter by UserId. Nothing here persists
    /// or trims it, so entries last only as long as this instance.
    /// </summary>
    private readonly List<AuditLogEntry> _auditLog = new(); // In-memory cache

    public RealPrivacyService(
        IAuthenticationService authService,
        IAuthApiService authApiService,
        ILogger<RealPrivacyService> logger)
    {
        _authService = authService;
        _authApiService = authApiService;
        _logger = logger;
    }

    public async Task<PrivacySettings?> UpdatePrivacySettingsAsync(
        PrivacySettings settings,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _authService.GetCurrentUserAsync();
            if (user == null)
            {
                _logger.LogWarning("Cannot update privacy settings - no user authenticated");
                return null;
            }

            // The same settings object is attached to the user and then stamped, so LastUpdated
            // also shows on user.Privacy. Serialization happens afterwards, so the audit details
            // include the new timestamp.
            user.Privacy = settings;
            settings.LastUpdated = DateTime.UtcNow;

            await LogPrivacyActionAsync("Privacy Settings Updated", JsonSerializer.Serialize(settings), cancellationToken);
            _logger.LogInformation("Privacy settings updated for user {UserId}", user.Id);

            return settings;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating privacy settings");
            return null;
        }
    }

    public async Task<byte[]?> ExportUserDataAsync(
        string format = "json",
        CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _authService.GetCurrentUserAsync();
            if (user == null)
            {
                _logger.LogWarning("Cannot export data - no user authenticated");
                return null;
            }

            // Logging before building the snapshot means the exported AuditLog already contains
            // this request's own entry, as long as the user still resolves inside
            // LogPrivacyActionAsync.
            await LogPrivacyActionAsync("Data Export Requested", $"Format: {format}", cancellationToken);

            var exportData = new
            {
                ExportDate = DateTime.UtcNow,
                Format = format,
                User = new
                {
                    user.Id,
                    user.Username,
                    user.DisplayName,
                    user.Email,
                    user.PhoneNumber,
                    user.Bio,
                    user.CreatedAt,
                    user.UpdatedAt,
                    user.Roles
                },
                Privacy = user.Privacy,
                AuditLog = _auditLog.Where(a => a.UserId == user.Id).ToList()
            };

            // The format argument is only recorded in the payload and the audit details. The bytes
            // returned are indented JSON encoded as UTF-8 whatever format holds.
            var json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions { WriteIndented = true });
            _logger.LogInformation("Data exported for user {UserId}", user.Id);

            return Encoding.UTF8.GetBytes(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting user data");
            return null;
        }
    }

    public async Task<List<AuditLogEntry>> GetAuditLogAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only this user's entries are returned, newest first, capped at the 100 most recent.
            // Export, by contrast, includes all of them unordered.
            var user = await _authService.GetCurrentUserAsync();
            if (user == null)
            {
                _logger.LogWarning("Cannot get audit log - no user authenticated");
                return new List<AuditLogEntry>();
            }

            // Return user-specific audit log from cache
            return _auditLog
                .Where(a => a.UserId == user.Id)
                .OrderByDescending(a => a.Timestamp)
                .Take(100)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving audit log");
            return new List<AuditLogEntry>();
        }
    }

    public async Task<bool> RequestDataDeletionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _authService.GetCurrentUserAsync();
            if (user == null)
            {
                _logger.LogWarning("Cannot request data deletion - no user authenticated");
                return false;
            }

            // Only an audit entry is recorded here. LogPrivacyActionAsync catches its own errors,
            // so true is returned whenever a current user was found.
            await LogPrivacyActionAsync("Data Deletion Requested", "User requested complete data deletion", cancellationToken);

            _logger.LogInformation("Data deletion requested for user {UserId}", user.Id);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error requesting data deletion");
            return false;
        }
    }

    public async Task LogPrivacyActionAsync(
        string action,
        string details,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _authService.GetCurrentUserAsync();
            // With no current user the action is dropped without a warning, so every stored entry
            // carries a real user id.
            if (user == null) return;

            // Success is fixed to true. Timestamp is UTC, and that value is what GetAuditLogAsync
            // sorts on.
            var entry = new AuditLogEntry
            {
                UserId = user.Id,
                Action = action,
                Details = details,
                Timestamp = DateTime.UtcNow,
                Category = DetermineCategory(action),
                Success = true
            };

            _auditLog.Add(entry);
            _logger.LogDebug("Logged privacy action: {Action} for user {UserId}", action, user.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error logging privacy action");
        }
    }

    /// <summary>
    /// Keywords are checked in order against the lowercased text and the first match wins. "Privacy
    /// Settings Updated" contains "privacy" and maps to PrivacySettings, and "Data Export
    /// Requested" maps to DataExport. An action mentioning both privacy and export still maps to
    /// PrivacySettings.
    /// </summary>
    private AuditCategory DetermineCategory(string action)
    {
        var actionLower = action.ToLowerInvariant();
        if (actionLower.Contains("privacy")) return AuditCategory.PrivacySettings;
        if (actionLower.Contains("export")) return AuditCategory.DataExport;
        // "Data Deletion Requested" matches here. The extra "delete" check also catches wordings
        // that lack "deletion".
        if (actionLower.Contains("deletion") || actionLower.Contains("delete")) return AuditCategory.DataDeletion;
        if (actionLower.Contains("consent")) return AuditCategory.Consent;
        // Anything matching none of the keywords falls back to General.
        return AuditCategory.General;
    }
}
