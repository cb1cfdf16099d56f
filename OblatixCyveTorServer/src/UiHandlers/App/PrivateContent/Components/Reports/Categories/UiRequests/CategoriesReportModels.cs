using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DateTimeCalendar;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

/// <summary>
/// The hours of each category, one series per category in the display order, over 24 hours counted from the day start.
/// </summary>
public record CategoriesByHourModel(int[] DisplayHours, CategoriesByHourChartModel[] ChartData)
{
    public static CategoriesByHourModel Create(CategoryModel[] categories, int[] displayOrder, UserHourGroupTime<int>[] times, DayStartShift dayStartShift)
    {
        var hoursByCategoryAndHour = times.GroupBy(t => (t.GroupId, t.Hour)).ToDictionary(g => g.Key, g => g.Sum(t => t.TotalTime).TotalHours);
        return new CategoriesByHourModel(Enumerable.Range(0, 24).Select(a => dayStartShift.Hours + a).ToArray(), displayOrder
            .Select(i => categories[i])
            .Select(c => new CategoriesByHourChartModel(c.Id, c.Name, c.Color,
                dayStartShift.GetHours().Select(h => (decimal)hoursByCategoryAndHour.GetValueOrDefault((c.Id, h))).ToArray()))
            .ToArray());
    }
}

public record CategoriesByHourChartModel(int CategoryId, string Name, string Color, decimal[] TotalHours);

public record UserCategories(ServerUser User, TimeSpanSeconds[] TotalTimes);

/// <summary>
/// The time of a user or team in each category, in the order of the report's categories.
/// </summary>
public record CategoriesByTeamsOrUsersModel(int Id, string Name, TimeSpanSeconds[] TotalTimes)
{
    public static IEnumerable<UserCategories> GetUserCategories(Dictionary<int, ServerUser> userById, int[] categoryIds, UserHourGroupTime<int>[] times) =>
        times.GroupBy(t => t.UserId)
            .Where(g => userById.ContainsKey(g.Key))
            .Select(g => new UserCategories(userById[g.Key], g.SumCategoryTimes(categoryIds, t => t.ToArray())));

    public static IEnumerable<CategoriesByTeamsOrUsersModel> CreateByUser(UserCategories[] userCategories) =>
        userCategories.Select(u => new CategoriesByTeamsOrUsersModel(u.User.UserId, u.User.DisplayName, u.TotalTimes)).OrderBy(u => u.Name);

    /// <summary>
    /// Each user counts in their primary team.
    /// </summary>
    public static IEnumerable<CategoriesByTeamsOrUsersModel> CreateByTeam(UserCategories[] userCategories, Dictionary<int, Team> teamsById) =>
        userCategories.Where(u => u.User.PrimaryTeamId != null && teamsById.ContainsKey(u.User.PrimaryTeamId.Value))
            .GroupBy(u => teamsById[u.User.PrimaryTeamId!.Value])
            .Select(g => new CategoriesByTeamsOrUsersModel(g.Key.TeamId, g.Key.Name,
                g.Select(u => u.TotalTimes).Aggregate((a, b) => a.Zip(b, (x, y) => x + y).ToArray())))
            .OrderBy(t => t.Name);
}

public record CategoriesDonutChartItemModel(int CategoryId, string Name, string Color, TimeSpanSeconds TotalTime, decimal Percent);

/// <summary>
/// The share of each category with time in the total, in the display order.
/// </summary>
public record CategoriesDonutChartModel(TimeSpanSeconds TotalTime, CategoriesDonutChartItemModel[] Items)
{
    public static CategoriesDonutChartModel Create(UserHourGroupTime<int>[] times, CategoryModel[] categories, int[] displayOrder, ITranslation translation,
        IGlobalAppSettingsSnapshot snapshot)
    {
        var timeById = times.TotalTimeByCategoryId().ToDictionary(t => t.Item1, t => t.Item2);
        var total = categories.Sum(c => timeById.GetValueOrDefault(c.Id));
        return new CategoriesDonutChartModel(total, displayOrder.Select(i => categories[i])
            .Where(c => timeById.GetValueOrDefault(c.Id).TotalSeconds > 0)
            .Select(c => new CategoriesDonutChartItemModel(c.Id, c.Name, c.Color, timeById[c.Id], Math.Round(100m * timeById[c.Id].TotalSeconds / total.TotalSeconds, 1)))
            .ToArray());
    }
}

public record CategoriesByTimeRow(Interval<DateOnly> Interval, TimeSpanSeconds[] TotalTimes);

/// <summary>
/// The time in each category, in the order of the factory's categories, from <see cref="From" /> through <see cref="To" />.
/// </summary>
public record CategoriesByTimeRowModel(DateOnly From, DateOnly To, TimeSpanSeconds[] TotalTimes)
{
    public static CategoriesByTimeRowModel Create(CategoriesByTimeRow row) => new(row.Interval.Start, row.Interval.End, row.TotalTimes);
}

public class CategoriesByTimeRowFactory(Category[] categories)
{
    /// <summary>
    /// One row for each day, week, month or year of the dates from <paramref name="from" /> through <paramref name="to" />.
    /// </summary>
    public IEnumerable<CategoriesByTimeRow> CreateCategoriesByTimeRows(UserHourGroupTime<int>[] times, DateOnly from, DateOnly to, GroupByTime groupByTime,
        DayOfWeek firstDayOfWeek)
    {
        var categoryIds = categories.Select(c => c.Id).ToArray();
        return Interval.Create(from, to).GetDateIntervals(groupByTime, firstDayOfWeek)
            .Select(i => new CategoriesByTimeRow(i, times.Where(t => t.Date >= i.Start && t.Date <= i.End).SumCategoryTimes(categoryIds, s => s.ToArray())));
    }
}
