namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// A kind of leave. Types are kept per tenant; the annual leave type is built in, is not stored
/// and cannot be edited.
/// </summary>
public record LeaveType(int Id, string Name, string Color, string SpecialType = "", bool IsEditable = true, int? TenantUserId = null)
{
    public static readonly LeaveType AnnualLeave = new(0, "Annual leave", "#4caf50", "AnnualLeave", false);
}
