namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView;

/// <summary>
/// An auto-tag as the rename preview reads and returns it.
/// </summary>
public record ReplaceAutoTagModel(
    string Id,
    string Name,
    string Notes,
    bool IsBillable,
    int Order,
    ReplaceAutoTagRuleModel[] Rules,
    string[] ApplyToTheseAutoTags)
{
    /// <summary>
    /// Those of the rules that the model does not hold yet, each once.
    /// </summary>
    public static IEnumerable<ReplaceAutoTagRuleModel> GetUniqueRules(ReplaceAutoTagModel model, IEnumerable<ReplaceAutoTagRuleModel> rules)
    {
        var comparer = new ReplaceAutoTagRuleModelComparer();
        return rules.Distinct(comparer).Where(r => !model.Rules.Contains(r, comparer));
    }
}
