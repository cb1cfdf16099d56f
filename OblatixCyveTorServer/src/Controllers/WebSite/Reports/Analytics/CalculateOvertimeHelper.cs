namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public static class CalculateOvertimeHelper
{
    /// <summary>
    /// Overtime is counted up to today at most: the end of the range to count and whether today is the range's first
    /// day (or the range lies in the future), when there is nothing past to count.
    /// </summary>
    public static (DateOnly ToDate, bool IsTodayFirstInRange) CalculateToDateRangeForOvertime(DateOnly from, DateOnly to, DateOnly today) =>
        to < today ? (to, false) : (today < from ? from : today, today <= from);
}
