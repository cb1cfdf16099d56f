using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;

/// <summary>
/// Copies a leave type field by field for the pages.
/// </summary>
public record LeaveTypeModel(int Id, string Name, string Color, string SpecialType, bool IsEditable)
{
    public static LeaveTypeModel Create(LeaveType leaveType) =>
        new(leaveType.Id, leaveType.Name, leaveType.Color, leaveType.SpecialType, leaveType.IsEditable);
}
