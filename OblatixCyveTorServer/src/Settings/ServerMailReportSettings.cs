namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// A report rule joined with its state, as the settings page shows it.
/// </summary>
public class ServerMailReportSettings
{
    public string? Id { get; set; }

    public int? TeamId { get; set; }

    /// <summary>
    /// The rule's recipients joined with commas.
    /// </summary>
    public string? Recipients { get; set; }

    public bool IsWeeklySelected { get; set; }

    public bool IsMonthlySelected { get; set; }

    /// <summary>
    /// Filled from EmailReport.IsYearlySelected.
    /// </summary>
    public bool IsAnnualSelected { get; set; }

    public string? Subject { get; set; }

    public string? SubjectTemplate { get; set; }

    public string? TeamSubjectTemplate { get; set; }

    public TimeSpan? StartTime { get; set; }

    public DateTime? WeeklyLastSent { get; set; }

    public DateTime? MonthlyLastSent { get; set; }

    public DateTime? YearlyLastSent { get; set; }
}

public static class ServerMailReportSettingsExtensions
{
    /// <summary>
    /// A null report gives null. A null state leaves all last-sent times null. SubjectTemplate and
    /// TeamSubjectTemplate are never set here.
    /// </summary>
    public static ServerMailReportSettings? ToServerMailReportSettings(this EmailReport? report, EmailReportState? state) =>
        report == null
            ? null
            : new ServerMailReportSettings
            {
                Id = report.Id,
                TeamId = report.TeamId,
                Recipients = string.Join(",", report.Recipients),
                IsWeeklySelected = report.IsWeeklySelected,
                IsMonthlySelected = report.IsMonthlySelected,
                IsAnnualSelected = report.IsYearlySelected,
                Subject = report.Subject,
                StartTime = report.TimeOfDay,
                WeeklyLastSent = state?.WeeklyLastSent,
                MonthlyLastSent = state?.MonthlyLastSent,
                YearlyLastSent = state?.YearlyLastSent,
            };
}
