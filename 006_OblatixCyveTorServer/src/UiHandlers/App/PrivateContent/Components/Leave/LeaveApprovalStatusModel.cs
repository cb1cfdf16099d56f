namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public enum LeaveApprovalStatusModel
{
    Pending,
    Approved,
    Rejected,
}

public static class LeaveApprovalStatusModelExtensions
{
    public static LeaveApprovalStatusModel ToLeaveApprovalStatusModel(this bool? approved) => approved switch
    {
        true => LeaveApprovalStatusModel.Approved,
        false => LeaveApprovalStatusModel.Rejected,
        null => LeaveApprovalStatusModel.Pending,
    };
}
