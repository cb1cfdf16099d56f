/*
 * Carries the fields the UI sends for a new auto tag and builds the AutoTag from them, with one
 * rule bound to the given timeline when there is one.
 */
using Oblatix.CyveTor.Shared.AutoTags;
using static Oblatix.CyveTor.Shared.Clock;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.NormalUser)]
public record SaveNewAutoTagRequest(string TimelineKey, int? UserId, string AutoTagName, string? Notes, bool IsBillable, string? Group, string? Title,
    bool IsGroupKey, string? CustomRule) : IRequest<Shared.Unit>
{
    public AutoTag CreateAutoTag(Timeline? timeline)
    {
        // The tag and its single rule each get a fresh GUID string Id; the color comes from the
        // name's display key and the rule is stamped with the current UTC time.
        return new AutoTag(Guid.NewGuid().ToString(), AutoTagName, Notes, IsBillable, RandomColorGenerator.GetRandomColor(TagUtil.GetTagCombinationDisplayKeyFromName(AutoTagName)),
            new[] { new AutoTagRule(Guid.NewGuid().ToString(), CreateAutoTagRuleTimeline(timeline), IsGroupKey, Group, Title, CustomRule, DateTimeUtcNow()) },
            AutoTagType.Default2, ApplyTo.NextEvent, null, IsEnabled: true);
    }

    private static AutoTagRuleTimeline? CreateAutoTagRuleTimeline(Timeline? timeline)
    {
        if (timeline == null) return null;

        // Timelines with a Source are referenced by type name and key; others are marked local to
        // this machine's operating system.
        if (timeline.Source != null)
        {
            return AutoTagRuleTimeline.Create(timeline.Schema.Type.Name, timeline.TimelineKey, true);
        }

        return AutoTagRuleTimeline.CreateLocal(timeline.Schema.Type.Name, SystemInfo.Current.OperatingSystem);
    }
}
