using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

/// <summary>
/// Each member must keep the same numeric value as its counterpart in DayWorkType, since conversion
/// is by number.
/// </summary>
public enum DayWorkTypeModel
{
    WorkDay,
    WorkFreeDay,
    Weekend,
}

public record DayWorkTypeInfoViewModel(DayWorkTypeModel Type, string? Name)
{
    public static DayWorkTypeInfoViewModel CreateFromModel(DayWorkTypeInfoModel model) => new(model.Type.ToDayWorkTypeModel(), model.Name);
}

public static class DayWorkTypeExtensions
{
    /// <summary>
    /// Converts by numeric value, not by name.
    /// </summary>
    public static DayWorkTypeModel ToDayWorkTypeModel(this DayWorkType type) => (DayWorkTypeModel)(int)type;
}
