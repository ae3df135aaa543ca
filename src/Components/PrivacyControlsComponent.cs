/*
 * Renders a Bootstrap card where the signed-in user changes privacy settings, and each change is
 * saved at once. OnInitializedAsync loads the current user's settings through AuthService into
 * privacySettings, the single object that every handler changes. The toggles, the retention select
 * and the feature checkboxes each modify that object and then call SavePrivacySettings, which
 * sends it to PrivacyService and replaces it with the copy that comes back. statusMessage and
 * isError are shared by all handlers, so the outcome of the latest action overwrites earlier
 * messages. The render tree is built by hand, and regions give the helper methods their own
 * sequence numbering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;

namespace MelnoLia.Auth.Components;

/// <summary>
/// Privacy controls component for managing user privacy settings
/// </summary>
public class PrivacyControlsComponent : ComponentBase
{
    [Inject] private IPrivacyService PrivacyService { get; set; } = default!;
    [Inject] private IAuthenticationService AuthService { get; set; } = default!;

    /// <summary>
    /// Values are day counts held as strings, and they are parsed into retentionDays. The value "0"
    /// means no expiry, which matches how UpdateRetentionPeriod writes it and how
    /// LoadPrivacySettings reads it back.
    /// </summary>
    private static readonly (string Value, string Text)[] RetentionOptions =
    {
        ("7", "7 days"),
        ("30", "30 days"),
        ("90", "90 days"),
        ("365", "1 year"),
        ("0", "Keep indefinitely")
    };

    /// <summary>
    /// Stays null until a load finds a user. It also stays null when GetCurrentUserAsync returns
    /// null without throwing, so the warning then shows with no error message.
    /// </summary>
    private PrivacySettings? privacySettings;
    /// <summary>
    /// Starts true so that the first render, before OnInitializedAsync finishes, shows the spinner
    /// rather than the "not available" warning.
    /// </summary>
    private bool isLoading = true;
    private bool isError;
    private string statusMessage = "";
    /// <summary>
    /// Keeps 30 when no user is found, and it is reset to 30 when a stored expiry has already
    /// passed.
    /// </summary>
    private int retentionDays = 30;
    private bool showAuditLog;
    /// <summary>
    /// The last export, offered as a download link beside the status message until that message is
    /// dismissed or replaced by a save.
    /// </summary>
    private byte[]? exportedData;
    /// <summary>
    /// Replaced as a whole each time ShowAuditLog succeeds. It is not refreshed while the modal
    /// stays open.
    /// </summary>
    private List<AuditLogEntry> auditEntries = new();
    /// <summary>
    /// Keys stored in ConsentedFeatures. Each one also forms a checkbox id and is mapped to a label
    /// by GetFeatureDisplayName.
    /// </summary>
    private List<string> availableFeatures = new() { 
        "notifications", 
        "recommendations", 
        "social_features", 
        "marketing",
        "third_party_sharing" 
    };

    /// <summary>
    /// Each sequence number marks a fixed place in this method so the renderer can match elements
    /// between renders. The loading, settings and fallback branches therefore use distinct numbers
    /// (5, 7, 6 and 9–11).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, "<div class=\"card-header bg-info text-white\"><h5 class=\"mb-0\"><i class=\"bi bi-shield-check\"></i> Privacy Controls</h5></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");

        if (isLoading)
        {
            builder.AddMarkupContent(5, "<div class=\"text-center p-4\"><div class=\"spinner-border text-info\" role=\"status\"><span class=\"visually-hidden\">Loading privacy settings...</span></div></div>");
        }
        else if (privacySettings != null)
        {
            // Renders inside region 7, so the numbers used in BuildSettingsBody cannot clash with
            // the ones used here.
            BuildSettingsBody(builder, privacySettings);
        }
        else
        {
            builder.AddMarkupContent(6, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle\"></i> Privacy settings not available</div>");
            // A failed load leaves no settings body, whose alert shows messages, so its error is shown here
            if (isError)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "alert alert-danger");
                builder.AddContent(11, statusMessage);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        // Closes card-body and then the card, so the audit modal below is added as a sibling after
        // the card rather than inside it.
        builder.CloseElement();

        if (showAuditLog)
        {
            BuildAuditLogModal(builder);
        }
    }

    /// <summary>
    /// Reads the displayed values from settings, but every handler writes through the
    /// privacySettings field. A handler therefore changes whatever object the field holds when the
    /// event fires, which after a save is the copy the service returned.
    /// </summary>
    private void BuildSettingsBody(RenderTreeBuilder builder, PrivacySettings settings)
    {
        builder.OpenRegion(7);

        builder.AddMarkupContent(0, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle\"></i> Your privacy is important to us. Control what data we collect and how it's used.</div>");

        // Each toggle opens its own region at sequence 1–4, so the numbers 0–9 inside BuildToggle
        // are reused safely by all four.
        BuildToggle(builder, 1, "emailCollection", "allowEmailCollection", settings.AllowEmailCollection,
            value => privacySettings!.AllowEmailCollection = value,
            "Allow Email Collection",
            "Enable this to provide an email address for account recovery and notifications");
        BuildToggle(builder, 2, "profileData", "allowProfileData", settings.AllowProfileData,
            value => privacySettings!.AllowProfileData = value,
            "Allow Profile Data Collection",
            "Enable this to save additional profile information like display name and bio");
        BuildToggle(builder, 3, "activityTracking", "allowActivityTracking", settings.AllowActivityTracking,
            value => privacySettings!.AllowActivityTracking = value,
            "Allow Activity Tracking",
            "Track your activity to provide personalized features and recommendations");
        BuildToggle(builder, 4, "analytics", "allowAnalytics", settings.AllowAnalytics,
            value => privacySettings!.AllowAnalytics = value,
            "Allow Analytics",
            "Help us improve by sharing anonymous usage statistics");

        // Data retention
        builder.AddMarkupContent(5, "<hr>");
        builder.AddMarkupContent(6, "<h6>Data Retention</h6>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mb-3");
        builder.AddMarkupContent(9, "<label class=\"form-label\">Data Retention Period</label>");
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "class", "form-select");
        // Sets the value one way from retentionDays. A value that matches no option, such as 10
        // days left on a stored expiry, is still written as given.
        builder.AddAttribute(12, "value", retentionDays);
        builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            // A null value falls back to 30. Option values are always numeric strings, so parsing
            // receives "7", "30", "90", "365" or "0".
            retentionDays = int.Parse(e.Value?.ToString() ?? "30");
            await UpdateRetentionPeriod();
        }));
        // Every option reuses sequences 14–16. Repeated siblings at the same place in the code are
        // how loops are expected to be numbered.
        foreach (var (value, text) in RetentionOptions)
        {
            builder.OpenElement(14, "option");
            builder.AddAttribute(15, "value", value);
            builder.AddContent(16, text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(17, "<small class=\"text-muted\">How long we keep your data after account deletion</small>");
        builder.CloseElement();

        if (settings.DataRetentionExpiry.HasValue)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "alert alert-warning");
            builder.AddMarkupContent(20, "<i class=\"bi bi-clock\"></i> Your data retention period expires on: ");
            builder.OpenElement(21, "strong");
            // Formats the expiry as full month name, two-digit day and four-digit year. The stored
            // expiry is set from UtcNow, so the date is the UTC one.
            builder.AddContent(22, settings.DataRetentionExpiry.Value.ToString("MMMM dd, yyyy"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Consented features
        builder.AddMarkupContent(23, "<hr>");
        builder.AddMarkupContent(24, "<h6>Consented Features</h6>");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "mb-3");
        foreach (var feature in availableFeatures)
        {
            // The id ties the label's for attribute to its checkbox. Clicking the label text then
            // toggles the box.
            var elementId = "feature-" + feature;
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "form-check mb-2");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "class", "form-check-input");
            builder.AddAttribute(31, "type", "checkbox");
            builder.AddAttribute(32, "id", elementId);
            builder.AddAttribute(33, "checked", IsFeatureConsented(feature));
            // The foreach variable is fresh on each pass, so each lambda captures its own feature
            // key. A null checkbox value counts as unchecked.
            builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => ToggleFeatureConsent(feature, (bool?)e.Value ?? false)));
            builder.CloseElement();
            builder.OpenElement(35, "label");
            builder.AddAttribute(36, "class", "form-check-label");
            builder.AddAttribute(37, "for", elementId);
            builder.AddContent(38, GetFeatureDisplayName(feature));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Data management
        builder.AddMarkupContent(39, "<hr>");
        builder.AddMarkupContent(40, "<h6>Data Management</h6>");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "d-flex gap-2 flex-wrap");

        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "class", "btn btn-primary");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportData));
        builder.AddMarkupContent(46, "<i class=\"bi bi-download\"></i> Export My Data");
        builder.CloseElement();

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "btn btn-warning");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAuditLog));
        builder.AddMarkupContent(50, "<i class=\"bi bi-journal-text\"></i> View Audit Log");
        builder.CloseElement();

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "btn btn-danger");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestDataDeletion));
        builder.AddMarkupContent(54, "<i class=\"bi bi-trash\"></i> Request Data Deletion");
        builder.CloseElement();

        builder.CloseElement();

        // The alert only appears while a message is set. Its colour follows isError, which each
        // handler sets together with the message.
        if (!string.IsNullOrEmpty(statusMessage))
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "alert " + (isError ? "alert-danger" : "alert-success") + " mt-3 alert-dismissible fade show");
            builder.AddContent(57, statusMessage);
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "btn-close");
            // Dismissing the alert clears both the message and the export, so the download link is
            // removed with it.
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { statusMessage = string.Empty; exportedData = null; }));
            builder.CloseElement();
            if (exportedData != null)
            {
                builder.OpenElement(62, "a");
                builder.AddAttribute(63, "class", "alert-link ms-2");
                // The whole export is embedded in the href as base64, at four characters per three
                // bytes. For example, a 300-byte export becomes 400 characters, and it is
                // re-encoded on every render while exportedData is set.
                builder.AddAttribute(64, "href", "data:application/json;base64," + Convert.ToBase64String(exportedData));
                builder.AddAttribute(65, "download", "my-data.json");
                builder.AddContent(66, "Download my data (JSON)");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps one switch in a region at the given sequence. The change handler runs apply to store
    /// the new value in privacySettings before saving, so the save sends the changed value.
    /// </summary>
    private void BuildToggle(RenderTreeBuilder builder, int sequence, string id, string name, bool isChecked,
        Action<bool> apply, string title, string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-check form-switch mb-3");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "form-check-input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "id", id);
        builder.AddAttribute(6, "name", name);
        builder.AddAttribute(7, "checked", isChecked);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            apply((bool?)e.Value ?? false);
            await SavePrivacySettings();
        }));
        builder.CloseElement();
        // The label is built as one markup string, and title and description go into it without
        // HTML encoding.
        builder.AddMarkupContent(9, $"<label class=\"form-check-label\" for=\"{id}\"><strong>{title}</strong><br><small class=\"text-muted\">{description}</small></label>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shown purely by the "show d-block" classes and the dimmed background, with no Bootstrap
    /// script. Either close button just clears showAuditLog, and the next render removes the modal.
    /// </summary>
    private void BuildAuditLogModal(RenderTreeBuilder builder)
    {
        builder.OpenRegion(8);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade show d-block");
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5);");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-lg");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddMarkupContent(10, "<h5 class=\"modal-title\">Audit Log</h5>");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn-close");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showAuditLog = false; }));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-body");
        // An empty list from the service shows a short message instead of an empty table.
        if (auditEntries.Any())
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "table-responsive");
            builder.OpenElement(19, "table");
            builder.AddAttribute(20, "class", "table table-sm");
            builder.AddMarkupContent(21, "<thead><tr><th>Date</th><th>Action</th><th>Details</th></tr></thead>");
            builder.OpenElement(22, "tbody");
            foreach (var entry in auditEntries)
            {
                builder.OpenElement(23, "tr");
                builder.OpenElement(24, "td");
                // Formats the time as year-month-day and 24-hour hours and minutes, using the
                // entry's own value with no time-zone conversion.
                builder.AddContent(25, entry.Timestamp.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.OpenElement(26, "td");
                builder.AddContent(27, entry.Action);
                builder.CloseElement();
                builder.OpenElement(28, "td");
                builder.AddContent(29, entry.Details);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(30, "<p>No audit log entries available.</p>");
        }
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "modal-footer");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "btn btn-secondary");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showAuditLog = false; }));
        builder.AddContent(37, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadPrivacySettings();
    }

    /// <summary>
    /// Any exception from the auth service ends up in statusMessage. The fallback branch of
    /// BuildRenderTree then displays it, because privacySettings is still null.
    /// </summary>
    private async Task LoadPrivacySettings()
    {
        isLoading = true;
        try
        {
            var user = await AuthService.GetCurrentUserAsync();
            if (user != null)
            {
                // A user with no stored Privacy gets a default object. It reaches the service only
                // when the first change is saved.
                privacySettings = user.Privacy ?? new PrivacySettings();
                
                // Calculate retention days from expiry date; no expiry is "Keep indefinitely" (0)
                if (privacySettings.DataRetentionExpiry.HasValue)
                {
                    // Part days count as whole days, so a period chosen moments ago still shows
                    // as chosen. An expiry already reached gives 0 or below and resets the value
                    // to 30.
                    var daysRemaining = (int)Math.Ceiling((privacySettings.DataRetentionExpiry.Value - DateTime.UtcNow).TotalDays);
                    retentionDays = daysRemaining > 0 ? daysRemaining : 30;
                }
                else
                {
                    // No expiry selects the "Keep indefinitely" option.
                    retentionDays = 0;
                }
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error loading privacy settings: {ex.Message}";
            isError = true;
        }
        finally
        {
            // The finally block clears loading even after an error. The body then shows the
            // warning and the error, because privacySettings stays null.
            isLoading = false;
        }
    }

    /// <summary>
    /// Does nothing before settings are loaded. On success the service's copy replaces the local
    /// one, and any pending export link is dropped because the success message takes over the
    /// alert. A null result leaves the message and the local settings as they were.
    /// </summary>
    private async Task SavePrivacySettings()
    {
        if (privacySettings == null) return;

        try
        {
            var updated = await PrivacyService.UpdatePrivacySettingsAsync(privacySettings);

            if (updated != null)
            {
                privacySettings = updated;
                exportedData = null;
                statusMessage = "Privacy settings updated successfully";
                isError = false;
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error saving privacy settings: {ex.Message}";
            isError = true;
        }
    }

    private async Task UpdateRetentionPeriod()
    {
        if (privacySettings == null) return;

        // For example, choosing "90" sets the expiry to UtcNow plus 90 days, and choosing "0"
        // clears it. The save then sends the new expiry.
        if (retentionDays == 0)
        {
            privacySettings.DataRetentionExpiry = null;
        }
        else
        {
            privacySettings.DataRetentionExpiry = DateTime.UtcNow.AddDays(retentionDays);
        }

        await SavePrivacySettings();
    }

    private bool IsFeatureConsented(string feature)
    {
        // Returns false while the settings or their feature list are null, so every box renders
        // unchecked.
        return privacySettings?.ConsentedFeatures?.Contains(feature) ?? false;
    }

    /// <summary>
    /// Creates the list on first use. It adds a key only if the key is missing and removes it only
    /// if present, so a key never appears twice. It saves even when the list did not change.
    /// </summary>
    private async Task ToggleFeatureConsent(string feature, bool isConsented)
    {
        if (privacySettings == null) return;

        privacySettings.ConsentedFeatures ??= new List<string>();

        if (isConsented && !privacySettings.ConsentedFeatures.Contains(feature))
        {
            privacySettings.ConsentedFeatures.Add(feature);
        }
        else if (!isConsented && privacySettings.ConsentedFeatures.Contains(feature))
        {
            privacySettings.ConsentedFeatures.Remove(feature);
        }

        await SavePrivacySettings();
    }

    private string GetFeatureDisplayName(string feature)
    {
        // An unknown key is shown as the raw key.
        return feature switch
        {
            "notifications" => "Email Notifications",
            "recommendations" => "Personalized Recommendations",
            "social_features" => "Social Features",
            "marketing" => "Marketing Communications",
            "third_party_sharing" => "Third-Party Data Sharing",
            _ => feature
        };
    }

    /// <summary>
    /// The "Preparing" message is visible while the service call is pending, because Blazor renders
    /// when an event handler first yields. It is replaced when the call completes.
    /// </summary>
    private async Task ExportData()
    {
        try
        {
            statusMessage = "Preparing data export...";
            isError = false;
            exportedData = null;
            
            // A present, non-empty result is kept and offered through the download link.
            var exportData = await PrivacyService.ExportUserDataAsync("json");
            
            // A null or zero-length result counts as no data and is shown as an error, with no
            // download link.
            if (exportData != null && exportData.Length > 0)
            {
                exportedData = exportData;
                statusMessage = "Data export ready for download";
                isError = false;
            }
            else
            {
                statusMessage = "No data available for export";
                isError = true;
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error exporting data: {ex.Message}";
            isError = true;
        }
    }

    /// <summary>
    /// The modal opens only after the entries load. If loading fails, the message appears in the
    /// settings alert and the modal stays closed.
    /// </summary>
    private async Task ShowAuditLog()
    {
        try
        {
            auditEntries = await PrivacyService.GetAuditLogAsync();
            showAuditLog = true;
        }
        catch (Exception ex)
        {
            statusMessage = $"Error loading audit log: {ex.Message}";
            isError = true;
        }
    }

    private async Task RequestDataDeletion()
    {
        if (!await ConfirmAction("Are you sure you want to request deletion of all your data? This action cannot be undone."))
            return;

        try
        {
            // This message is set first, and SavePrivacySettings then replaces it with its own
            // success or error text.
            statusMessage = "Data deletion request submitted. Your data will be deleted according to the retention policy.";
            isError = false;
            
            // Set retention to a short period
            if (privacySettings != null)
            {
                // Seven days is the shortest retention option. retentionDays is not changed, so
                // the select keeps its previous value until the next load.
                privacySettings.DataRetentionExpiry = DateTime.UtcNow.AddDays(7);
                await SavePrivacySettings();
            }
        }
        catch (Exception ex)
        {
            statusMessage = $"Error requesting data deletion: {ex.Message}";
            isError = true;
        }
    }

    private Task<bool> ConfirmAction(string message)
    {
        return Task.FromResult(true);
    }
}
