/*
 * Flattens stored auto-tag settings into records for the day view's settings UI.
 * GetAutoTagSettingsModel.Create copies the settings' scalar options and builds one tag model per
 * auto tag, passing along each tag's position and the translation. Each tag model turns its color
 * into an RGB string and converts its rules with the rule model. It maps its two enums through
 * switch helpers and takes its last-updated time from its newest rule.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record GetAutoTagSettingsModel(
    GetAutoTagSettingsAutoTagModel[] AutoTags,
    int? AutoFillInSeconds,
    bool CopyTagsToAutoTags,
    bool MarkConjecture,
    bool MatchFirst,
    bool AppendRuleData) {
    
    /// <summary>
    /// Select's index is zero-based and the tag model adds one, so tags stored as A, B, C get Order
    /// 1, 2, 3 in their stored order.
    /// </summary>
    public static GetAutoTagSettingsModel Create(AutoTagSettings autoTagSettings, Translation translation) => new(
        autoTagSettings.AutoTags.Select((a, index) => GetAutoTagSettingsAutoTagModel.Create(a, index, translation)).ToArray(),
        autoTagSettings.AutoFillInSeconds,
        autoTagSettings.CopyTagsToAutoTags,
        autoTagSettings.MarkConjecture,
        autoTagSettings.MatchFirst,
        autoTagSettings.AppendRuleData);
}

public record GetAutoTagSettingsAutoTagModel(
    string Id,
    string Name,
    string Notes,
    bool IsBillable,
    string Color,
    GetAutoTagSettingsAutoTagRuleModel[] Rules,
    GetAutoTagSettingsAutoTagModelType AutoTagModelType,
    GetAutoTagSettingsAutoTagModelApplyTo AutoTagModelApplyTo,
    string[] ApplyToTheseAutoTags,
    int Order,
    bool IsEnabled,
    string LastUpdatedDisplay,
    DateTime LastUpdated) {

    /// <summary>
    /// Both last-updated values sort the rules by CreatedUtc descending and take the first one. The
    /// display value casts to DateTime? first, so a tag with no rules passes null to
    /// ToRelativeFormat, while LastUpdated falls back to default(DateTime). The relative text is
    /// measured against the shared clock and worded through the translation mapper.
    /// </summary>
    public static GetAutoTagSettingsAutoTagModel Create(AutoTag autoTag, int index, Translation translation) => new(
        autoTag.Id,
        autoTag.Name,
        autoTag.Notes,
        autoTag.IsBillable,
        autoTag.Color.ToRgbString(),
        autoTag.Rules.Select(a => GetAutoTagSettingsAutoTagRuleModel.Create(a, translation)).ToArray(),
        ConvertAutoTagType(autoTag.AutoTagType),
        ConvertApplyTo(autoTag.ApplyTo),
        autoTag.ApplyToTheseAutoTags,
        index + 1,
        autoTag.IsEnabled,
        autoTag.Rules.OrderByDescending(a => a.CreatedUtc).Select(a => (DateTime?) a.CreatedUtc).FirstOrDefault().ToRelativeFormat(Shared.Clock.DateTimeUtcNow(), a => translation.Mapper[a]),
        autoTag.Rules.OrderByDescending(a => a.CreatedUtc).Select(a => a.CreatedUtc).FirstOrDefault());

    /// <summary>
    /// An AutoTagType value without a case here, such as a newly added member or an out-of-range
    /// cast, throws ArgumentOutOfRangeException and fails the whole settings build.
    /// </summary>
    private static GetAutoTagSettingsAutoTagModelType ConvertAutoTagType(AutoTagType type) {
        switch (type) {
            case AutoTagType.Regular:
                return GetAutoTagSettingsAutoTagModelType.Regular;
            case AutoTagType.Absorb:
                return GetAutoTagSettingsAutoTagModelType.Absorb;
            case AutoTagType.Append:
                return GetAutoTagSettingsAutoTagModelType.Append;
            case AutoTagType.Prepend:
                return GetAutoTagSettingsAutoTagModelType.Prepend;
            case AutoTagType.Default2:
                return GetAutoTagSettingsAutoTagModelType.Default2;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }

    /// <summary>
    /// Maps ApplyTo one to one in the same way, and an unlisted value throws instead of falling
    /// back to a default.
    /// </summary>
    private static GetAutoTagSettingsAutoTagModelApplyTo ConvertApplyTo(ApplyTo applyTo) {
        switch (applyTo) {
            case ApplyTo.All:
                return GetAutoTagSettingsAutoTagModelApplyTo.All;
            case ApplyTo.Selected:
                return GetAutoTagSettingsAutoTagModelApplyTo.Selected;
            case ApplyTo.NotSelected:
                return GetAutoTagSettingsAutoTagModelApplyTo.NotSelected;
            case ApplyTo.NextEvent:
                return GetAutoTagSettingsAutoTagModelApplyTo.NextEvent;
            default:
                throw new ArgumentOutOfRangeException(nameof(applyTo), applyTo, null);
        }
    }
}
