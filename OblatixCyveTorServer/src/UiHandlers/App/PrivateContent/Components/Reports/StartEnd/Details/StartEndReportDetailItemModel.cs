/*
 * Holds one day's row of the start/end report details: its date, day and leave type models, and
 * optional start, end, duration and expected values.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

/// <summary>
/// Each time and duration field is a nullable int, so a row can leave any of them unset on its own.
/// </summary>
public record StartEndReportDetailItemModel(DateTime Date, DayWorkTypeInfoViewModel DayType,
	LeaveTypeModel LeaveType, int? StartTime, int? EndTime, int? AverageActiveTime,
	int? Duration, int? ExpectedDuration, int? DurationDiff, int? ExpectedStartTime, int? ExpectedEndTime);
