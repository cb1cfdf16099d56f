namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// The form of a timesheet e-mail; enum values are ints, members "userId;environmentId" and the
/// time of day "HH:mm".
/// </summary>
public record TimesheetEmailReportModel(
    string? Id,
    string Name,
    int? TeamId,
    string[]? UserIds,
    string ShowColumns,
    int TotalBy,
    bool IncludeNotes,
    bool EnableRounding,
    bool NeverRoundToZero,
    bool IncludeNotRounded,
    int RoundAccuracyInSeconds,
    int RoundType,
    string? Filter,
    bool OnlyBillable,
    string Recipients,
    string DateRange,
    int MailingFrequency,
    int? Month,
    int? Day,
    DayOfWeek[]? DaysOfWeek,
    string At,
    string AttachmentType);
