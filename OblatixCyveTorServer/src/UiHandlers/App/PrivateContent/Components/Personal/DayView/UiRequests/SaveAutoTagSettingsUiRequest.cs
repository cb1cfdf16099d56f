/*
 * Makes value-equal keys from an auto-tag's name, notes and billable flag, so replace models and
 * stored auto-tags can be matched, and maps a timeline request model to an AutoTagRuleTimeline.
 */
using Oblatix.CyveTor.Shared.AutoTags;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record AutoTagModelUniqueKey(string Name, string Notes, bool IsBillable)
{
    public static AutoTagModelUniqueKey GetUniqueKeyFromReplace(ReplaceAutoTagModel autoTag) =>
        new(autoTag.Name, autoTag.Notes, autoTag.IsBillable);

    /// <summary>
    /// Null notes become an empty string, so a stored tag without notes gives the same key as a
    /// replace model with empty notes.
    /// </summary>
    public static AutoTagModelUniqueKey GetUniqueKeyFromAutoTag(AutoTag autoTag) =>
        new(autoTag.Name, autoTag.Notes ?? string.Empty, autoTag.IsBillable);
}

public record SaveAutoTagSettingsAutoTagRuleTimelineModel(
    string SchemaName, 
    string TimelineKey, 
    bool IsTimelineKeyGlobal,
    string Platform)
{
    public AutoTagRuleTimeline CreateRuleTimeline() =>
        new(SchemaName, TimelineKey, IsTimelineKeyGlobal, Platform);
}
