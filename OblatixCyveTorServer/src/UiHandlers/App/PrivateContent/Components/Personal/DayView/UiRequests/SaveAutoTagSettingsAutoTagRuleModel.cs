/*
 * Converts one UI auto-tag rule into the shared AutoTagRule and lets the timeline model convert
 * itself.
 */
using System;
using Oblatix.CyveTor.Shared.AutoTags;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record SaveAutoTagSettingsAutoTagRuleModel(
    string Id,
    SaveAutoTagSettingsAutoTagRuleTimelineModel Timeline,
    bool IsGroupKey,
    string Group,
    string Title,
    string CustomRule,
    DateTime CreatedUtcTime)
{
    /// <summary>
    /// SpecifyKind relabels the timestamp as UTC without shifting it, so 09:00 with Unspecified
    /// kind stays 09:00 UTC.
    /// </summary>
    public AutoTagRule CreateAutoTagRule() => new AutoTagRule(
        Id,
        Timeline.CreateRuleTimeline(),
        IsGroupKey,
        Group,
        Title,
        CustomRule,
        DateTime.SpecifyKind(CreatedUtcTime, DateTimeKind.Utc));
}
