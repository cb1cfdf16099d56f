using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave.LeaveModels;

/// <summary>
/// Leave types with the approval setting and whether the viewer may edit leave.
/// </summary>
public record LeaveViewModelAdmin(LeaveTypeModel[] LeaveTypes, bool ApprovalRequired, bool IsLeaveEditAccessAllowed);
