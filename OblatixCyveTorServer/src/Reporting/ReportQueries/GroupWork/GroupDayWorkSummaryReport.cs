using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// A user's (or a user's device's) day within a group of a report.
/// </summary>
public class GroupDayWorkSummary : DayWorkSummary
{
    public int UserId { get; init; }

    public string? EnvironmentId { get; init; }
}

/// <param name="GroupId">"" for all, the team id, the user id, or "userId;environmentId" for a device.</param>
public record DayWorkSummaryGroup(string GroupId, string Name);

public static class GroupedDayWorkSummaries
{
    /// <summary>
    /// The day summaries of all groups together, by date.
    /// </summary>
    public static ILookup<DateOnly, GroupDayWorkSummary> ByDate(this Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries) =>
        groupedDayWorkSummaries.Values.SelectMany(d => d).SelectMany(d => d.Value, (d, summary) => (d.Key, summary)).ToLookup(a => a.Key, a => a.summary);
}

public record GroupDayWorkSummaryQuery(
    DateOnly From,
    DateOnly To,
    Func<Timeline, bool>? Filter,
    GroupByUnit GroupBy,
    HashSet<DayOfWeek>? DaysOfWeek,
    TimeOnlyHoursInterval? HoursOfDay,
    int? TeamId);

/// <summary>
/// The day summaries of the timelines the filter lets through, grouped as the query asks, per group and date; dates
/// on other days of the week than those asked for are left out.
/// </summary>
public class GroupDayWorkSummaryReport(DayWorkSummaryCalculator calculator, IUserDatabase userDatabase, TeamDatabase teamDatabase)
{
    public async Task<Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>> GetAsync(GroupDayWorkSummaryQuery query,
        CancellationToken cancellationToken = default)
    {
        var summaries = await calculator.GetAsync(query.From, query.To, query.Filter, query.GroupBy == GroupByUnit.Device, query.HoursOfDay, cancellationToken)
            .ConfigureAwait(false);
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
        var teams = query.GroupBy != GroupByUnit.Team
            ? []
            : (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(t => query.TeamId == null || t.TeamId == query.TeamId).ToArray();

        return summaries
            .SelectMany(s => GetGroups(s.Key.UserId, s.Key.EnvironmentId).SelectMany(group => s.Value.Select(day => (group, day))))
            .Where(a => query.DaysOfWeek == null || query.DaysOfWeek.Contains(a.day.Date.DayOfWeek))
            .GroupBy(a => a.group)
            .OrderBy(g => g.Key.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(g => g.Key, g => g.GroupBy(a => a.day.Date).OrderBy(d => d.Key).ToDictionary(d => d.Key, d => d.Select(a => a.day).ToArray()));

        IEnumerable<DayWorkSummaryGroup> GetGroups(int userId, string? environmentId)
        {
            var name = users.TryGetValue(userId, out var user) ? user.DisplayName : userId.ToString();
            return query.GroupBy switch
            {
                GroupByUnit.Team => teams.Where(t => t.Members.Any(m => m.UserId == userId)).Select(t => new DayWorkSummaryGroup(t.TeamId.ToString(), t.Name)),
                GroupByUnit.User => [new DayWorkSummaryGroup(userId.ToString(), name)],
                GroupByUnit.Device => [new DayWorkSummaryGroup($"{userId};{environmentId}", $"{name} ({environmentId})")],
                _ => [new DayWorkSummaryGroup("", "All")],
            };
        }
    }
}
