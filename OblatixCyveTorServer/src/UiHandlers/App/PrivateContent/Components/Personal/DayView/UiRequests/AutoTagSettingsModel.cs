/*
 * Converts the auto-tag settings received from the UI into a shared AutoTagSettings value, letting
 * each nested auto-tag model convert itself.
 */
using System.Linq;
using Oblatix.CyveTor.Shared.AutoTags;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record AutoTagSettingsModel(SaveAutoTagSettingsAutoTagModel[] AutoTags,
    int? AutoFillInSeconds,
    bool CopyTagsToAutoTags,
    bool MarkConjecture,
    bool MatchFirst,
    bool AppendRuleData)
{
    public AutoTagSettings CreateAutoTagSettings()
    {
        // Array order is kept, and a null AutoTags array makes Select throw.
        return new AutoTagSettings(AutoTags.Select(a => a.CreateAutoTag()).ToArray(), AutoFillInSeconds,
            CopyTagsToAutoTags, MarkConjecture,
            MatchFirst, AppendRuleData);
    }
}
