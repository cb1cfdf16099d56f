/*
 * Defines the data shown for a timeline auto-tag rule and an equality comparer that decides when
 * two rules count as the same. The comparer looks only at the rule's content and its timeline
 * fields. It ignores Id and the creation timestamps, so two rules created separately with
 * identical settings compare equal.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.AutoTags;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView;

public record ReplaceAutoTagRuleTimelineModel(string SchemaName, string TimelineKey, bool IsTimelineKeyGlobal, string Platform);

public record ReplaceAutoTagRuleModel(
    string                          Id,
    ReplaceAutoTagRuleTimelineModel Timeline,
    bool                            IsGroupKey,
    string?                         Group,
    string?                         Title,
    string?                         CustomRule,
    DateTime                        CreatedUtc,
    string                          CreatedUtcDisplay);

/// <summary>
/// Id, CreatedUtc and CreatedUtcDisplay are not compared, so rules that differ only in those fields
/// collapse together in hash sets or Distinct.
/// </summary>
public class ReplaceAutoTagRuleModelComparer : IEqualityComparer<ReplaceAutoTagRuleModel>
{
    /// <summary>
    /// Two null arguments are equal. A null compared with a non-null is not equal, because the
    /// lifted IsGroupKey comparison sets null against false or true.
    /// </summary>
    public bool Equals(ReplaceAutoTagRuleModel? x, ReplaceAutoTagRuleModel? y)
        => x?.Group == y?.Group
        && x?.Title == y?.Title
        && x?.CustomRule == y?.CustomRule
        && x?.IsGroupKey == y?.IsGroupKey
        && x?.Timeline.SchemaName == y?.Timeline.SchemaName
        && x?.Timeline.TimelineKey == y?.Timeline.TimelineKey
        && x?.Timeline.IsTimelineKeyGlobal == y?.Timeline.IsTimelineKeyGlobal
        && x?.Timeline.Platform == y?.Timeline.Platform;

    /// <summary>
    /// Hashes the same eight fields that Equals compares, which keeps equal rules in the same hash
    /// bucket.
    /// </summary>
    public int GetHashCode(ReplaceAutoTagRuleModel obj)
        => HashCode.Combine(obj?.Group,
                            obj?.Title,
                            obj?.CustomRule,
                            obj?.IsGroupKey,
                            obj?.Timeline?.SchemaName,
                            obj?.Timeline?.TimelineKey,
                            obj?.Timeline?.IsTimelineKeyGlobal,
                            obj?.Timeline?.Platform);
}
