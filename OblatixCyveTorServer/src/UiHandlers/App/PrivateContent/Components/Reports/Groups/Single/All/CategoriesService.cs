using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.DateTimeCalendar;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

/// <summary>
/// DisplayHours and TotalTimes are parallel arrays of 24, one entry per hour of the shifted day.
/// </summary>
public record CategoryByHours(int[] DisplayHours, TimeSpanSeconds[] TotalTimes);

public record CategoryByTime(DateOnly From, DateOnly To, TimeSpanSeconds TotalTime);

public record SingleGroupByHoursUsageModel(int[] Hours, decimal[] TotalHours)
{
    /// <summary>
    /// Seconds become decimal hours, e.g. 5400 seconds gives 1.5.
    /// </summary>
    public static SingleGroupByHoursUsageModel FromByHoursViewModel(CategoryByHours byHours) =>
        new(byHours.DisplayHours, byHours.TotalTimes.Select(t => (decimal)t.TotalHours).ToArray());
}

public record SingleGroupByTimeUsageModel(DateOnly From, DateOnly To, TimeSpanSeconds TotalTime)
{
    public static SingleGroupByTimeUsageModel FromGroupByTimeReportResult(CategoryByTime row) => new(row.From, row.To, row.TotalTime);
}

public record SingleGroupByUserUsageModel(int UserId, string Name, TimeSpanSeconds TotalTime);

/// <summary>
/// The time of one report category, found by its name, by hour, by period and by user.
/// </summary>
public class CategoriesService(CategoriesRequestSourceDataReader sourceDataReader, GlobalAppSettings appSettings, IUserDatabase userDatabase)
{
    public async Task<CategoryByHours> GetCategoriesByHoursAsync(string categoryName, DateOnly from, DateOnly to, int? teamId, string[] userIds,
        string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
    {
        var times = await GetTimesAsync(categoryName, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
        // Display hours count on from the shift without wrapping: a shift of 6 gives 6 to 29. Each
        // total sums the hour at the same position in GetHours(), so both sequences must stay in
        // the same order.
        return new CategoryByHours(Enumerable.Range(0, 24).Select(a => dayStartShift.Hours + a).ToArray(),
            dayStartShift.GetHours().Select(h => times.Where(t => t.Hour == h).Sum(t => t.TotalTime)).ToArray());
    }

    public async Task<CategoryByTime[]> GetCategoriesByTimeAsync(string categoryName, DateOnly from, DateOnly to, int? teamId, string[] userIds,
        int groupByTime, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
    {
        var times = await GetTimesAsync(categoryName, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        // Intervals include both ends. groupByTime is the numeric GroupByTime value.
        return Interval.Create(from, to).GetDateIntervals((GroupByTime)groupByTime, appSettings.GetSnapshot().GetGeneralFirstDayOfWeek())
            .Select(i => new CategoryByTime(i.Start, i.End, times.Where(t => t.Date >= i.Start && t.Date <= i.End).Sum(t => t.TotalTime)))
            .ToArray();
    }

    public async Task<SingleGroupByUserUsageModel[]> GetCategoriesByUserAsync(string categoryName, DateOnly from, DateOnly to, int? teamId, string[] userIds,
        int? maxResultCount, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
    {
        var times = await GetTimesAsync(categoryName, from, to, teamId, userIds, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        var totals = times.GroupBy(t => t.UserId).ToDictionary(g => g.Key, g => g.Sum(t => t.TotalTime));
        // The user database is not queried when no time was found.
        var users = totals.Count == 0 ? [] : await userDatabase.GetUsersAsync(cancellationToken, totals.Keys.ToArray()).ConfigureAwait(false);
        // Only users the database returns are listed. The largest totals come first, and a null
        // maxResultCount lists them all.
        return users.Select(u => new SingleGroupByUserUsageModel(u.UserId, u.DisplayName, totals[u.UserId]))
            .OrderByDescending(u => u.TotalTime).Take(maxResultCount ?? int.MaxValue).ToArray();
    }

    /// <summary>
    /// Shared by the three reports: the rows of the named category only.
    /// </summary>
    private async Task<UserHourGroupTime<int>[]> GetTimesAsync(string categoryName, DateOnly from, DateOnly to, int? teamId, string[] userIds,
        string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
    {
        var (times, translation, _) = await sourceDataReader.GetAsync(from, to, userIds, teamId, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        // Names are matched exactly under the translation; when names repeat, the first category
        // wins.
        var category = appSettings.GetSnapshot().GetReportCategories(translation).FirstOrDefault(c => c.Name == categoryName);
        return times.Where(t => t.GroupId == category?.Id).ToArray();
    }
}
