using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public static class LeaveSettingsExtensions
{
    /// <summary>
    /// Reads and writes share this key; changing it loses the stored value.
    /// </summary>
    private const string ApprovalRequiredKey = "leave.approvalRequired";

    public static bool GetLeaveApprovalRequired(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>(ApprovalRequiredKey);

    public static void SetLeaveApprovalRequired(this IGlobalAppSettingsUpdater updater, bool approvalRequired) =>
        updater.Update(ApprovalRequiredKey, approvalRequired);
}
