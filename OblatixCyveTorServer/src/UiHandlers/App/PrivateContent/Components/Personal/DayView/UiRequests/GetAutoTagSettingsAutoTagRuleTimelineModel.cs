/*
 * Copies an auto-tag rule's timeline fields one to one into a flat display record, without any
 * transformation.
 */
using Oblatix.CyveTor.Shared.AutoTags;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests
{
    public record GetAutoTagSettingsAutoTagRuleTimelineModel(
        string SchemaName,
        string TimelineKey,
        bool IsTimelineKeyGlobal,
        string Platform)
    {
        public static GetAutoTagSettingsAutoTagRuleTimelineModel CreateFromRuleTimeline(AutoTagRuleTimeline timeline)
        {
            return new GetAutoTagSettingsAutoTagRuleTimelineModel(timeline.SchemaName, timeline.TimelineKey, timeline.IsTimelineKeyGlobal, timeline.Platform);
        }
    }
}
