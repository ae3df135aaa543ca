/*
 * Shows session figures in a modal dialog built from CSS classes alone, with no script. It keeps
 * no state of its own: the parent sets Show, and both close buttons only report false through
 * ShowChanged, so the dialog disappears only once the parent clears Show. BuildFigures puts every
 * figure inside one region, and BuildRow wraps each row in a region of its own, so sequence
 * numbers inside each can start again at 0.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Components;

/// <summary>
/// Modal that shows the figures of a <see cref="SessionStatistics"/>. It renders only while Show
/// is set, and closing it reports false through ShowChanged.
/// </summary>
public class SessionStatisticsComponent : ComponentBase
{
    /// <summary>
    /// Figures to show; null shows a notice instead.
    /// </summary>
    [Parameter] public SessionStatistics? Statistics { get; set; }

    /// <summary>
    /// Whether the modal is shown.
    /// </summary>
    [Parameter] public bool Show { get; set; }

    /// <summary>
    /// Raised with false when the user closes the modal.
    /// </summary>
    [Parameter] public EventCallback<bool> ShowChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered, not even an empty container, while Show is false.
        if (!Show)
        {
            return;
        }

        builder.OpenElement(0, "div");
        // The "show" and "d-block" classes make the dialog visible directly, and the inline
        // translucent background stands in for a backdrop element.
        builder.AddAttribute(1, "class", "modal fade show d-block");
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5);");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-lg");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddMarkupContent(10, "<h5 class=\"modal-title\"><i class=\"bi bi-graph-up\"></i> Session Statistics</h5>");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn-close");
        // The header's close button and the footer's button share Close, so both report the same
        // event.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-body");
        // A null Statistics shows the notice instead of an empty table.
        if (Statistics != null)
        {
            BuildFigures(builder, Statistics);
        }
        else
        {
            builder.AddMarkupContent(17, "<p>No statistics available.</p>");
        }
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "modal-footer");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "btn btn-secondary");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(24, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFigures(RenderTreeBuilder builder, SessionStatistics statistics)
    {
        // Region 25 gives the whole figures block a single place in the outer sequence, so its
        // contents can number from 0 independently of the outer method.
        builder.OpenRegion(25);

        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table table-sm");
        builder.OpenElement(2, "tbody");
        BuildRow(builder, 3, "Active sessions", statistics.ActiveSessionCount.ToString());
        BuildRow(builder, 4, "Sessions created today", statistics.SessionsCreatedToday.ToString());
        BuildRow(builder, 5, "Sessions terminated today", statistics.SessionsTerminatedToday.ToString());
        BuildRow(builder, 6, "Suspicious activities today", statistics.SuspiciousActivitiesToday.ToString());
        // The "0.#" format keeps at most one decimal: 42.36 becomes "42.4 min" and 30 becomes "30
        // min".
        BuildRow(builder, 7, "Average session duration", $"{statistics.AverageSessionDuration:0.#} min");
        // Each dictionary entry becomes one row. The repeated sequences 8 and 9 work because every
        // row sits in its own region.
        foreach (var (level, count) in statistics.SessionsBySecurityLevel)
        {
            BuildRow(builder, 8, $"Security level {level}", count.ToString());
        }
        foreach (var (deviceType, count) in statistics.SessionsByDeviceType)
        {
            BuildRow(builder, 9, $"Device {deviceType}", count.ToString());
        }
        builder.CloseElement();
        builder.CloseElement();

        // The user table, heading included, is left out when the list is empty.
        if (statistics.MostActiveUsers.Any())
        {
            builder.AddMarkupContent(10, "<h6>Most Active Users Today</h6>");
            builder.OpenElement(11, "table");
            builder.AddAttribute(12, "class", "table table-sm");
            builder.AddMarkupContent(13, "<thead><tr><th>User</th><th>Active Sessions</th><th>Activities Today</th><th>Last Activity</th></tr></thead>");
            builder.OpenElement(14, "tbody");
            foreach (var user in statistics.MostActiveUsers)
            {
                builder.OpenElement(15, "tr");
                builder.OpenElement(16, "td");
                // AddContent inserts text, not markup, so user names containing HTML characters
                // are shown literally.
                builder.AddContent(17, user.Username);
                builder.CloseElement();
                builder.OpenElement(18, "td");
                builder.AddContent(19, user.ActiveSessions);
                builder.CloseElement();
                builder.OpenElement(20, "td");
                builder.AddContent(21, user.ActivitiesToday);
                builder.CloseElement();
                builder.OpenElement(22, "td");
                // Shown to the minute, as stored, with no time-zone conversion.
                builder.AddContent(23, user.LastActivity.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseRegion();
    }

    /// <summary>
    /// The region lets every row restart its numbering at 0.
    /// </summary>
    private static void BuildRow(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "th");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "td");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only reports false to the parent. With no delegate bound, InvokeAsync does nothing and the
    /// dialog stays open.
    /// </summary>
    private Task Close() => ShowChanged.InvokeAsync(false);
}
