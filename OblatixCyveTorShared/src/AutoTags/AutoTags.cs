using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// A user's auto-tags: tags the server puts on activities that match their rules.
/// </summary>
public record AutoTagSettings(
    AutoTag[] AutoTags,
    int? AutoFillInSeconds,
    bool CopyTagsToAutoTags,
    bool MarkConjecture,
    bool MatchFirst,
    bool AppendRuleData)
{
    public static readonly AutoTagSettings Empty = new([], null, false, false, false, false);
}

/// <param name="Color">An ARGB number.</param>
/// <param name="ApplyToTheseAutoTags">The names of the auto-tags that an Append, Prepend or Absorb tag works on.</param>
public record AutoTag(
    string Id,
    string Name,
    string? Notes,
    bool IsBillable,
    int Color,
    AutoTagRule[] Rules,
    AutoTagType AutoTagType,
    ApplyTo ApplyTo,
    string[]? ApplyToTheseAutoTags,
    bool IsEnabled);

/// <summary>
/// Matches an activity of the timeline named (any of the owner's timelines when null) whose group
/// (its key when <paramref name="IsGroupKey" />, else its name), title and custom rule (a regular
/// expression over the title) match, of those that are given.
/// </summary>
public record AutoTagRule(
    string Id,
    AutoTagRuleTimeline? Timeline,
    bool IsGroupKey,
    string? Group,
    string? Title,
    string? CustomRule,
    DateTime CreatedUtc);

/// <summary>
/// The timeline a rule reads: the one with the key when it is global, else the owner's timelines of
/// the schema.
/// </summary>
public record AutoTagRuleTimeline(string SchemaName, string TimelineKey, bool IsTimelineKeyGlobal, string Platform)
{
    public static AutoTagRuleTimeline Create(string schemaName, string timelineKey, bool isTimelineKeyGlobal) =>
        new(schemaName, timelineKey, isTimelineKeyGlobal, "");

    public static AutoTagRuleTimeline CreateLocal(string schemaName, string platform) => new(schemaName, "", false, platform);
}

/// <summary>
/// Regular and Default2 tags tag what their rules match; Append and Prepend add their name after or
/// before the tags they apply to where they match; Absorb gives what it matches to the tag it
/// applies to that ends right before.
/// </summary>
public enum AutoTagType
{
    Regular,
    Absorb,
    Append,
    Prepend,
    Default2,
}

/// <summary>
/// Which tags an Append, Prepend or Absorb tag works on: all, those named, those not named, or the
/// next one that starts after it.
/// </summary>
public enum ApplyTo
{
    All,
    Selected,
    NotSelected,
    NextEvent,
}

public static class AutoTagSettingsHelper
{
    public const string PropertyName = "autoTagSettings";

    public static AutoTagSettings? GetAutoTagSettings(this Timeline timeline) =>
        timeline.Properties.TryGetValue(PropertyName, out var property) ? property.Value.ToJson<AutoTagSettings>() : null;

    /// <summary>
    /// The update that stores the settings; empty when the properties hold them already.
    /// </summary>
    public static TimelinePropertyUpdate CreateAutoTagSettingsPropertyUpdate(AutoTagSettings settings, TimelineProperty[] properties)
    {
        var json = settings.ToJson();
        return properties.Any(p => p.Name == PropertyName && p.Value == json)
            ? new TimelinePropertyUpdate(new Dictionary<string, string?>())
            : new TimelinePropertyUpdate(new Dictionary<string, string?> { [PropertyName] = json });
    }
}
