using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

/// <param name="IsTeamSummary">The summary is read for many users at once.</param>
public record DayWorkSummaryQuery(DateOnly From, DateOnly To, TimeOnlyHoursInterval? HoursOfDay, bool IsTeamSummary)
{
    /// <summary>
    /// The timelines read; null reads all.
    /// </summary>
    public Func<Timeline, bool>? Filter { get; init; }

    public static DayWorkSummaryQuery GroupByUser(DateOnly from, DateOnly to, TimeOnlyHoursInterval? hoursOfDay, bool isTeamSummary) =>
        new(from, to, hoursOfDay, isTeamSummary);
}

/// <summary>
/// One summary a day from the query's first to its last date, per user who has a timeline the filter lets through.
/// </summary>
public class DayWorkSummaryReader(DayWorkSummaryCalculator calculator)
{
    public async Task<Dictionary<int, DayWorkSummary[]>> GetAsync(DayWorkSummaryQuery query, CancellationToken cancellationToken = default) =>
        (await calculator.GetAsync(query.From, query.To, query.Filter, false, query.HoursOfDay, cancellationToken).ConfigureAwait(false))
        .ToDictionary(a => a.Key.UserId, a => a.Value.Cast<DayWorkSummary>().ToArray());
}
