namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// A user's leave from one day to another, both included. Approved is null while the leave waits
/// for a decision.
/// </summary>
public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To, bool? Approved = null);

/// <summary>
/// The leaves of some users that overlap a date range.
/// </summary>
public class LeaveQuery(int[] userIds, DateOnly from, DateOnly to, bool excludeRejected = false)
{
    public bool Matches(Leave leave) =>
        userIds.Contains(leave.UserId) && leave.From <= to && from <= leave.To && !(excludeRejected && leave.Approved == false);
}

public static class LeaveExtensions
{
    /// <summary>
    /// Keeps only approved leaves when <paramref name="onlyApproved" /> is set and approval is
    /// required; the setting is read only then.
    /// </summary>
    public static IEnumerable<Leave> OnlyApproved(this IEnumerable<Leave> leaves, bool onlyApproved, Func<bool> approvalRequired) =>
        onlyApproved && approvalRequired() ? leaves.Where(l => l.Approved == true) : leaves;
}

/// <summary>
/// The days of a user's leave, stored or about to be.
/// </summary>
public record UserLeaveInterval(int UserId, DateOnly From, DateOnly To);
