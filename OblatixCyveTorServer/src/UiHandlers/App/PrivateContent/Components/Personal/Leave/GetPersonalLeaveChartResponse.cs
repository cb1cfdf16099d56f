/*
 * Turns a user's leaves into the chart response: per-date items plus per-type header totals.
 * Create expands each leave into dated LeavesByDate entries for the range. It then groups that
 * flat list by date to build the items and by leave type to build the headers.
 * GetLeaveTypesWithUsers builds each date's list of leave types, each with the display names of
 * the people on that leave.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave
{
    /// <summary>
    /// Represents leave totals for a leave type
    /// </summary>
    /// <param name="Type">Leave type</param>
    /// <param name="TotalDays">Leaves count by type name</param>
    /// <param name="TotalWorkdays">Leaves count by type name (workdays only)</param>
    /// <param name="TotalWorkFreeDays">Workfree leaves count by type name</param>
    /// <param name="TotalWeekendsDays">Weekends leaves count by type name</param>
    public record LeaveChartHeaderItem(LeaveChartLeaveTypeModel Type, int TotalDays, int TotalWorkdays, int TotalWorkFreeDays, int TotalWeekendsDays);

    public static class GetPersonalLeaveChartResponseFactory
    {
        public static GetPersonalLeaveChartResponse Create(LeaveWithUserAndDateTimeModel[] leaves, RangeService rangeService, DateOnly fromDate, DateOnly toDate,
            IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
            IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
        {
            // Each leave becomes zero or more dated entries, given the range and both calendars;
            // all later grouping works on this flat array.
            var leaveByDates = leaves.SelectMany(a => LeavesByDate.CreateFromResult(a, rangeService, fromDate, toDate, workFreeDays, additionalWorkDays)).ToArray();

            var leaveByDatesGroupByDate = leaveByDates.GroupBy(a => a.Date).ToArray();
            var leaveByDatesGroupByType = leaveByDates.GroupBy(a => a.Type).ToArray();

            var leaveItems = new List<LeaveChartModelItem>();

            foreach (var leaveItem in leaveByDatesGroupByDate)
            {
                // Day type and approval status are taken from the first entry of the date. If
                // leaves on the same date have different statuses, only the first one's status is
                // shown.
                var firstLeave = leaveItem.First();

                leaveItems.Add(new LeaveChartModelItem(
                    firstLeave.Date,
                    new DayWorkTypeInfoViewModel(firstLeave.DayType.Type.ToDayWorkTypeModel(), firstLeave.DayType.Name),
                    GetLeaveTypesWithUsers(leaveItem.GroupBy(l => l.Type.Name)),
                    firstLeave.LeaveApproved.HasValue
                        ? firstLeave.LeaveApproved.ToLeaveApprovalStatusModel()
                        : null
                ));
            }

            // TotalDays counts every entry of the type, and the other three split them by day
            // type; for example, two workday entries and one weekend entry give 3, 2, 0, 1. Any
            // other day type counts only toward TotalDays.
            var headerItems = leaveByDatesGroupByType.Select(a => new LeaveChartHeaderItem(
                new LeaveChartLeaveTypeModel(a.Key.Id, a.Key.Name, a.Key.Color, a.Key.SpecialType, a.Key.IsEditable),
                a.Count(),
                a.Count(c => c.DayType.Type == DayWorkType.WorkDay),
                a.Count(e => e.DayType.Type == DayWorkType.WorkFreeDay),
                a.Count(d => d.DayType.Type == DayWorkType.Weekend)
            )).ToArray();

            return new GetPersonalLeaveChartResponse(headerItems, leaveItems.ToArray());
        }

        /// <summary>
        /// Receives one date's entries grouped by leave type name and returns one element per name.
        /// </summary>
        private static PersonalLeaveChartLeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IEnumerable<IGrouping<string, LeavesByDate>> grouping)
        {
            var result = new List<PersonalLeaveChartLeaveTypeWithUsernames>();

            foreach (var leaveType in grouping)
            {
                // The type model and LeaveId come from the first entry of each name group, so each
                // type on a date keeps a single leave id.
                var one = leaveType.First();

                result.Add(new PersonalLeaveChartLeaveTypeWithUsernames(
                        new LeaveChartLeaveTypeModel(one.Type.Id, one.Type.Name, one.Type.Color, one.Type.SpecialType, one.Type.IsEditable),
                        leaveType.Where(f => f.Type.Color == one.Type.Color).Select(g => g.DisplayName).ToArray(),
                        one.LeaveId
                    )
                );
            }

            return result.ToArray();
        }
    }
}
