/*
 * Carries the remaining days per user and year, plus nullable carry-over figures.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

public record AnnualLeaveRemaining(
    int UserId,
    int Year,
    int TotalDaysRemaining,
    int? CarryOverDaysRemaining,
    DateOnly? CarryOverExpirationDate);
