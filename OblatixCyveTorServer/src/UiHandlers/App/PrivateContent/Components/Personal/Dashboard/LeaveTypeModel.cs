using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The leave of a day as the pages show it; null where the day has none.
/// </summary>
public record LeaveTypeModel(int Id, string Name, string Color)
{
    public static LeaveTypeModel? Create(LeaveType? leaveType) => leaveType == null ? null : new(leaveType.Id, leaveType.Name, leaveType.Color);
}
