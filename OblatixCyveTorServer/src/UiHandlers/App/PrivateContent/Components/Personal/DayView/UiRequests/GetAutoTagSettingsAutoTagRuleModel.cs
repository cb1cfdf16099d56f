/*
 * Builds the display model for one auto-tag rule, copying its fields and converting its timeline
 * through the timeline model's factory. The created time is kept raw and also rendered as relative
 * text, measured against the shared clock's current UTC time and worded through the translation's
 * mapper.
 */
using Oblatix.CyveTor.Shared.AutoTags;
using static Oblatix.CyveTor.Shared.Clock;
using Oblatix.CyveTor.Shared.Display;
using System;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests
{
    public record GetAutoTagSettingsAutoTagRuleModel(
        string Id,
        GetAutoTagSettingsAutoTagRuleTimelineModel Timeline,
        bool IsGroupKey,
        string Group,
        string Title,
        string CustomRule,
        DateTime CreatedUtc,
        string CreatedUtcDisplay)
    {
        public static GetAutoTagSettingsAutoTagRuleModel Create(AutoTagRule rule, Server.TranslationServices.Translation translation)
        {
            return new GetAutoTagSettingsAutoTagRuleModel(
                Id: rule.Id,
                Timeline: GetAutoTagSettingsAutoTagRuleTimelineModel.CreateFromRuleTimeline(rule.Timeline),
                IsGroupKey: rule.IsGroupKey,
                Group: rule.Group,
                Title: rule.Title,
                CustomRule: rule.CustomRule,
                CreatedUtc: rule.CreatedUtc,
                CreatedUtcDisplay: RelativeDateTimeFormatter.ToRelativeFormat(rule.CreatedUtc, DateTimeUtcNow.Invoke(), a => translation.Mapper[a]));
        }
    }
}
