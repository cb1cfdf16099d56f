/*
 * Maps one UI auto-tag model onto the shared AutoTag type. The colour string goes through
 * ColorHelper.ToArgb, each rule model converts itself, and the two UI enums are translated member
 * by member into their shared counterparts. An enum value outside the listed members makes the
 * whole conversion throw.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record SaveAutoTagSettingsAutoTagModel(
    string Id,
    string Name,
    string Notes,
    bool IsBillable,
    string Color,
    SaveAutoTagSettingsAutoTagRuleModel[] Rules,
    SaveAutoTagSettingsAutoTagModelType AutoTagModelType,
    SaveAutoTagSettingsAutoTagModelApplyTo AutoTagModelApplyTo,
    string[] ApplyToTheseAutoTags,
    int Order,
    bool IsEnabled)
{
    public AutoTag CreateAutoTag()
    {
        // Rules keep their array order, and a null Rules array makes Select throw.
        return new AutoTag(Id,
            Name,
            Notes,
            IsBillable,
            ColorHelper.ToArgb(Color),
            Rules.Select(a => a.CreateAutoTagRule()).ToArray(),
            ConvertAutoTagType(AutoTagModelType),
            ConvertApplyTo(AutoTagModelApplyTo),
            ApplyToTheseAutoTags,
            IsEnabled);
    }

    /// <summary>
    /// Each UI type maps to the shared type of the same name. An unlisted value, such as an integer
    /// cast that matches no member, throws ArgumentOutOfRangeException naming the parameter.
    /// </summary>
    private AutoTagType ConvertAutoTagType(SaveAutoTagSettingsAutoTagModelType type) =>
        type switch
        {
            SaveAutoTagSettingsAutoTagModelType.Regular => AutoTagType.Regular,
            SaveAutoTagSettingsAutoTagModelType.Absorb => AutoTagType.Absorb,
            SaveAutoTagSettingsAutoTagModelType.Append => AutoTagType.Append,
            SaveAutoTagSettingsAutoTagModelType.Prepend => AutoTagType.Prepend,
            SaveAutoTagSettingsAutoTagModelType.Default2 => AutoTagType.Default2,
            _ => throw new ArgumentOutOfRangeException("type", type, null)
        };

    /// <summary>
    /// Uses the same name-for-name mapping and throwing default as ConvertAutoTagType.
    /// </summary>
    private static ApplyTo ConvertApplyTo(SaveAutoTagSettingsAutoTagModelApplyTo applyTo) =>
        applyTo switch
        {
            SaveAutoTagSettingsAutoTagModelApplyTo.All => ApplyTo.All,
            SaveAutoTagSettingsAutoTagModelApplyTo.Selected => ApplyTo.Selected,
            SaveAutoTagSettingsAutoTagModelApplyTo.NotSelected => ApplyTo.NotSelected,
            SaveAutoTagSettingsAutoTagModelApplyTo.NextEvent => ApplyTo.NextEvent,
            _ => throw new ArgumentOutOfRangeException("applyTo", applyTo, null)
        };
}
