namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public enum LeaveApprovalStatusModel
{
    Approved,
    Rejected,
}

public static class LeaveApprovalStatusModelExtensions
{
    /// <summary>
    /// For a leave that has a decision.
    /// </summary>
    public static LeaveApprovalStatusModel ToLeaveApprovalStatusModel(this bool? approved) =>
        approved == true ? LeaveApprovalStatusModel.Approved : LeaveApprovalStatusModel.Rejected;
}
