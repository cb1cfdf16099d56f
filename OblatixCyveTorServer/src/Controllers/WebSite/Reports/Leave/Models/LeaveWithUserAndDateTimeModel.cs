using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>
/// A leave with its user and type; From and To are the first and the last day.
/// </summary>
public record LeaveWithUserAndDateTimeModel(int LeaveId, LeaveUserModel User, LeaveTypeModel Type, DateTime From, DateTime To, bool? Approved);

public record LeaveUserModel(int UserId, string DisplayName);
