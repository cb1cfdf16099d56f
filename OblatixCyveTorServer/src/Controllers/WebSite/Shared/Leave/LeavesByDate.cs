using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;

/// <summary>
/// One day of a leave, with the kind of day it falls on.
/// </summary>
public record LeavesByDate(DateTime Date, LeaveTypeModel Type, DayWorkTypeInfoModel DayType, bool? LeaveApproved, string DisplayName, int? LeaveId)
{
    /// <summary>
    /// One item for each day of the leave between <paramref name="from" /> and <paramref name="to" />.
    /// </summary>
    public static IEnumerable<LeavesByDate> CreateFromResult(
        LeaveWithUserAndDateTimeModel leave,
        RangeService rangeService,
        DateOnly from,
        DateOnly to,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
    {
        var first = DateOnly.FromDateTime(leave.From) > from ? DateOnly.FromDateTime(leave.From) : from;
        var last = DateOnly.FromDateTime(leave.To) < to ? DateOnly.FromDateTime(leave.To) : to;
        for (var date = first; date <= last; date = date.AddDays(1))
        {
            yield return new LeavesByDate(date.ToDateTime(TimeOnly.MinValue), leave.Type,
                DayWorkTypeInfoModel.Create(date, workFreeDays, additionalWorkDays, rangeService.IsWeekend(date)),
                leave.Approved, leave.User.DisplayName, leave.LeaveId);
        }
    }
}
