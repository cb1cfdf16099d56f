/*
 * Carries one day's values for a start/end details row: the date, the day type and the leave type.
 * It also holds nullable integer start, end, active time, duration and expected figures. It is a
 * plain data holder with no logic of its own.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using System;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd
{
    public class StartEndDetailsItem
    {
        public DateTime Date { get; set; }

        public required DayWorkTypeInfoModel DayType { get; set; }
        
        public LeaveType LeaveType { get; set; }

        public int? StartTime { get; set; }

        public int? EndTime { get; set; }

        public int? AverageActiveTime { get; set; }

        public int? Duration { get; set; }

        public int? ExpectedDuration { get; set; }

        public int? DurationDiff { get; set; }

        public int? ExpectedStartTime { get; set; }

        public int? ExpectedEndTime { get; set; }
        
    }
}
