using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// The days a report mail covers, both ends included: the last finished week, month or year and
/// the one before it; when forced, the current period up to today and the whole one before it.
/// </summary>
public class MailPeriod
{
    public MailPeriod(MailReportType reportType, DateTime now, DayOfWeek firstDayOfWeek, bool forceCurrentPeriod)
    {
        ReportType = reportType;
        var today = now.Date;
        var currentStart = reportType switch
        {
            MailReportType.Weekly => today.ToDateOnly().WeekStart(firstDayOfWeek).ToDateTime(TimeOnly.MinValue),
            MailReportType.Monthly => new DateTime(today.Year, today.Month, 1),
            _ => new DateTime(today.Year, 1, 1),
        };

        var lastStart = forceCurrentPeriod ? currentStart : Step(currentStart, -1);
        Current = Tuple.Create(lastStart, forceCurrentPeriod ? today : Step(lastStart, 1).AddDays(-1));
        Previous = Tuple.Create(Step(lastStart, -1), lastStart.AddDays(-1));
    }

    public MailReportType ReportType { get; }

    public Tuple<DateTime, DateTime> Current { get; }

    public Tuple<DateTime, DateTime> Previous { get; }

    private DateTime Step(DateTime start, int count) => ReportType switch
    {
        MailReportType.Weekly => start.AddDays(7 * count),
        MailReportType.Monthly => start.AddMonths(count),
        _ => start.AddYears(count),
    };
}
