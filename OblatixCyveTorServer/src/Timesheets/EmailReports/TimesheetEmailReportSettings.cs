using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// A stored timesheet e-mail: what the timesheet shows, whom it is mailed to and when. Enum
/// values are kept as camel-case names.
/// </summary>
public record TimesheetEmailReportSettings(
    string Id,
    string Name,
    TimesheetEmailReportTimesheetSettings Timesheet,
    TimesheetEmailReportEmailSettings Email,
    ScheduleSettings Schedule,
    DateTimeSeconds Updated);

/// <param name="GroupBy">The column types, separated by commas.</param>
public record TimesheetEmailReportTimesheetSettings(
    TimesheetDataSource[] DataSources,
    string DateRangeType,
    string GroupBy,
    string TotalBy,
    bool IncludeNotes,
    TimesheetRoundingSettings? Rounding,
    string? Filter,
    bool OnlyBillable);

public record TimesheetRoundingSettings(TimeSpanSeconds Accuracy, string Type, bool NeverRoundToZero, bool IncludeNotRounded);

/// <param name="Recipients">The addresses, one a line.</param>
public record TimesheetEmailReportEmailSettings(string Recipients, string AttachmentType);

public record ScheduleSettings(string Frequency, int? Month, int? Day, DayOfWeek[]? DaysOfWeek, TimeOnly TimeOfDay);

public enum ScheduleFrequency
{
    Daily,
    Weekly,
    Monthly,
    Yearly,
}

/// <summary>
/// The job of one timesheet e-mail: the mail's name, the timesheet and the mail.
/// </summary>
public record TimesheetEmail(string Name, TimesheetParameters Parameters, TimesheetEmailReportEmail Email);

public record TimesheetEmailReportEmail(string Recipients, ExportType AttachmentType);

public static class TimesheetDataSourceExtensions
{
    /// <summary>
    /// A team, and members given as "userId;environmentId" (the environment may be empty); with
    /// neither, the signed-in user.
    /// </summary>
    public static TimesheetDataSource[] CreateDataSources(int? teamId, string[]? userIds, IUserAccessor userAccessor)
    {
        var users = (userIds ?? []).Select(a => a.Split(';'))
            .Select(a => new TimesheetDataSource(null, int.Parse(a[0]), a.Length > 1 && a[1] != "" ? a[1] : null));
        var sources = (teamId is null ? users : users.Prepend(new TimesheetDataSource(teamId, null, null))).ToArray();
        return sources.Length > 0 ? sources : [new TimesheetDataSource(null, userAccessor.User.UserId, null)];
    }
}
