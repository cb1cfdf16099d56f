using System.Text.RegularExpressions;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

/// <summary>
/// The tags that the auto-tags of an auto-tag timeline put on its owner's activities in a span:
/// Regular and Default2 tags where their rules match (each activity only to the first tag that
/// matches it when MatchFirst is set), Append and Prepend tags join their name onto those tags
/// where they match, Absorb tags lengthen the tag that ends right before them. Tags of one name that
/// follow within AutoFillInSeconds are joined.
/// </summary>
public class AutoTagActivityReader(TimelineDatabase timelineDatabase, LocalActivityReaderWithCaching activityReader)
{
    /// <summary>
    /// One tag over one span. Tag is the auto-tag that made it; Name changes when appends and
    /// prepends are applied.
    /// </summary>
    private record Segment(AutoTag Tag, string Name, DateTime Start, DateTime End);

    public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline autoTagTimeline, DateTime from, DateTime to, string? cacheId,
        CancellationToken cancellationToken)
    {
        var settings = autoTagTimeline.GetAutoTagSettings();
        // Disabled auto-tags are ignored. With no settings or no enabled auto-tag, no timeline is
        // read.
        var autoTags = settings?.AutoTags.Where(a => a.IsEnabled).ToArray() ?? [];
        if (autoTags.Length == 0)
        {
            return [];
        }

        // Tag and auto-tag timelines are left out, so tags are never made from other tags.
        var timelines = (await timelineDatabase.GetByOwnerAsync(autoTagTimeline.OwnerId, cancellationToken).ConfigureAwait(false))
            .Where(t => t.Schema.Type.Name != ChangeLogSchemas.Tag.Type.Name && t.Schema.Type.Name != ChangeLogSchemas.AutoTag.Type.Name)
            .ToArray();
        var activities = new Dictionary<Timeline, ActivityReportActivity[]>();
        foreach (var timeline in timelines)
        {
            // Each timeline is read once, and every rule reuses that result.
            activities[timeline] = await activityReader.GetActivitiesAsync(timeline, from, to, cacheId, cancellationToken).ConfigureAwait(false);
        }

        var claimed = new HashSet<ActivityReportActivity>();
        var tags = new List<Segment>();
        var modifiers = new List<Segment>();
        foreach (var autoTag in autoTags)
        {
            var isBase = autoTag.AutoTagType is AutoTagType.Regular or AutoTagType.Default2;
            // An activity matched by several rules of one auto-tag counts only once.
            var matched = autoTag.Rules
                .SelectMany(rule => timelines.Where(t => IsRead(rule, t)).SelectMany(t => activities[t]).Where(a => Matches(rule, a)))
                .Distinct()
                .Where(a => !(isBase && settings!.MatchFirst && claimed.Contains(a)))
                .ToArray();
            // Only base tags claim activities, in settings order, so with MatchFirst an activity
            // goes to the first base tag that matches it. All segments are clipped to the span
            // from and to.
            if (isBase)
            {
                claimed.UnionWith(matched);
            }

            (isBase ? tags : modifiers).AddRange(matched.Select(a => new Segment(autoTag, autoTag.Name, Max(a.StartTime, from), Min(a.EndTime, to))));
        }

        // Modifiers apply in order of start, each to the tags as the earlier modifiers left them.
        foreach (var modifier in modifiers.OrderBy(m => m.Start))
        {
            if (modifier.Tag.AutoTagType == AutoTagType.Absorb)
            {
                // The latest tag ending at or before the absorber's start is stretched to the
                // absorber's end, and the gap between them is filled. A tag at 9:00-9:30 and an
                // absorber at 9:40-10:00 give a tag at 9:00-10:00.
                var before = tags.Where(t => t.End <= modifier.Start && AppliesTo(modifier, t, tags)).MaxBy(t => t.End);
                if (before != null)
                {
                    tags[tags.IndexOf(before)] = before with { End = Max(before.End, modifier.End) };
                }

                continue;
            }

            // Overlapping tags are split. The overlap gets the combined name, and the parts
            // outside it keep the old name: A at 9:00-11:00 with Append B at 10:00-10:30 gives A
            // at 9:00-10:00, A with B at 10:00-10:30, and A at 10:30-11:00.
            foreach (var tag in tags.Where(t => t.Start < modifier.End && t.End > modifier.Start && AppliesTo(modifier, t, tags)).ToArray())
            {
                var name = modifier.Tag.AutoTagType == AutoTagType.Append ? tag.Name + TagUtil.Separator + modifier.Name : modifier.Name + TagUtil.Separator + tag.Name;
                tags.Remove(tag);
                tags.Add(tag with { Name = TagUtil.GetTagCombinationDisplayKeyFromName(name), Start = Max(tag.Start, modifier.Start), End = Min(tag.End, modifier.End) });
                if (tag.Start < modifier.Start)
                {
                    tags.Add(tag with { End = modifier.Start });
                }

                if (tag.End > modifier.End)
                {
                    tags.Add(tag with { Start = modifier.End });
                }
            }
        }

        // With AutoFillInSeconds unset, only tags that touch or overlap are joined.
        return Join(tags.OrderBy(t => t.Start), TimeSpan.FromSeconds(settings!.AutoFillInSeconds ?? 0))
            .Select(t => new ActivityReportActivity { PublishKey = autoTagTimeline.PublishKey, OwnerId = autoTagTimeline.OwnerId, Name = t.Name, Notes = t.Tag.Notes, StartTime = t.Start, EndTime = t.End })
            .ToArray();
    }

    private static bool IsRead(AutoTagRule rule, Timeline timeline) =>
        rule.Timeline == null
        || (rule.Timeline.IsTimelineKeyGlobal ? timeline.TimelineKey == rule.Timeline.TimelineKey : timeline.Schema.Type.Name == rule.Timeline.SchemaName);

    private static bool Matches(AutoTagRule rule, ActivityReportActivity activity)
    {
        // A rule with no group, title or custom rule matches nothing, rather than everything.
        if (string.IsNullOrEmpty(rule.Group) && string.IsNullOrEmpty(rule.Title) && string.IsNullOrEmpty(rule.CustomRule))
        {
            return false;
        }

        // Every condition that is set must hold. The group key must match whole, while the group
        // name and title match as substrings; case is ignored in all of them.
        return (string.IsNullOrEmpty(rule.Group)
                || (rule.IsGroupKey ? string.Equals(activity.Group?.Key, rule.Group, StringComparison.OrdinalIgnoreCase) : Contains(activity.Group?.Name, rule.Group)))
            && (string.IsNullOrEmpty(rule.Title) || Contains(activity.Name, rule.Title))
            && (string.IsNullOrEmpty(rule.CustomRule) || Regex.IsMatch(activity.Name ?? "", rule.CustomRule, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)));
    }

    private static bool Contains(string? text, string? part) => text != null && text.Contains(part!, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// NextEvent applies only to the first tag starting at or after the modifier's start.
    /// </summary>
    private static bool AppliesTo(Segment modifier, Segment tag, List<Segment> tags) => modifier.Tag.ApplyTo switch
    {
        ApplyTo.Selected => modifier.Tag.ApplyToTheseAutoTags?.Contains(tag.Tag.Name) == true,
        ApplyTo.NotSelected => modifier.Tag.ApplyToTheseAutoTags?.Contains(tag.Tag.Name) != true,
        ApplyTo.NextEvent => tag == tags.Where(t => t.Start >= modifier.Start).MinBy(t => t.Start),
        _ => true,
    };

    /// <summary>
    /// The input must be ordered by start. Tags of one name, ignoring case, merge when the gap
    /// between them is at most fill: with a fill of 60 s, 9:00:00-9:30:00 and 9:30:40-10:00:00
    /// become 9:00:00-10:00:00.
    /// </summary>
    private static IEnumerable<Segment> Join(IEnumerable<Segment> tags, TimeSpan fill)
    {
        Segment? current = null;
        foreach (var tag in tags)
        {
            if (current != null && string.Equals(current.Name, tag.Name, StringComparison.OrdinalIgnoreCase) && tag.Start - current.End <= fill)
            {
                current = current with { End = Max(current.End, tag.End) };
                continue;
            }

            if (current != null)
            {
                yield return current;
            }

            current = tag;
        }

        if (current != null)
        {
            yield return current;
        }
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
