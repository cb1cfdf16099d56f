using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.TimeSheet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// The timesheet of the tagged time in a range: a row per tag combination, partial totals per
/// day, week or month, a totals row; as text cells, or with export=true as export cells.
/// </summary>
[Authorize]
[Route("ui-api/analytics/timesheet")]
public class TimesheetController(
    ControllerTimelineFilterFactory controllerTimelineFilterFactory, ITimelineService timelineService,
    IActivityReportDatabase activityReportDatabase, GlobalAppSettings globalAppSettings, TranslationCache translationCache) : Controller
{
    /// <summary>
    /// A roundAccuracyInSeconds of 0 or less means no rounding.
    /// </summary>
    [HttpGet("")]
    public async Task<object[][]> Get(DateOnly from, DateOnly to, int? teamId, string[]? userIds, TotalType totalBy = TotalType.None,
        int roundAccuracyInSeconds = 0, RoundingOption roundType = RoundingOption.Nearest, bool includeNotes = false, bool export = false,
        CancellationToken cancellationToken = default)
    {
        var settings = globalAppSettings.GetSnapshot();
        var shift = settings.GetDayStartShift();
        var firstDayOfWeek = settings.GetGeneralFirstDayOfWeek();
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        var filter = await controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, false, cancellationToken);
        var publishKeys = (await timelineService.GetTimelinesAsync(cancellationToken)).Where(filter).Select(t => t.PublishKey).ToArray();
        // The query covers shifted days, from from's real start to to's real end under the day
        // start shift.
        var start = from.RealDayStartTime(shift);
        var end = to.RealDayEndTime(shift);
        // Only tag activities are kept, each clipped to the range and dropped when nothing
        // remains. Tags split on commas, trimmed and without empties; a null name gives no tags.
        // The date is the shifted day, e.g. with a 4-hour shift an activity at 02:00 belongs to
        // the previous day.
        var activities = (await activityReportDatabase.GetActivitiesAsync(publishKeys, start, end, cancellationToken))
            .Where(a => a.Group?.ReportGroupType == ReportGroupType.Tag)
            .Select(a => (Activity: a, Start: a.StartTime < start ? start : a.StartTime, End: a.EndTime > end ? end : a.EndTime))
            .Where(a => a.End > a.Start)
            .Select(a => new TimeSheetActivity(a.Activity.Group!.Name?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [],
                a.Start.AddHours(-shift.Hours).ToDateOnly(), (long)(a.End - a.Start).TotalSeconds, a.Activity.Notes))
            .ToArray();

        var options = ColumnOptions.GetColumns(translation, [ColumnType.Tag]);
        var columns = GeneratedColumn.Create(options, activities);
        // Rounding applies to each period total, not each activity. A row's Total is the sum of
        // its rounded periods and can differ from its rounded ActualTotal.
        var rounding = roundAccuracyInSeconds > 0 ? new TimesheetRounding(TimeSpanSeconds.FromSeconds(roundAccuracyInSeconds), roundType, false, false) : null;
        // Distinct period names in date order. With TotalType.None each day is a period, but the
        // partial totals are emptied below.
        var periods = from.Through(to).Select(d => GetPeriod(d, totalBy, firstDayOfWeek)).Distinct().ToArray();
        // One row per distinct tag combination, joined by ", " and sorted by that text.
        var nodes = activities.GroupBy(a => string.Join(", ", a.Tags)).OrderBy(g => g.Key).Select(g =>
        {
            long[] actual = [.. periods.Select(p => g.Where(a => GetPeriod(a.Date, totalBy, firstDayOfWeek) == p).Sum(a => a.Seconds))];
            long[] rounded = [.. actual.Select(s => rounding?.Round(s) ?? s)];
            return new TagNode
            {
                Values = GeneratedColumn.GetValues(options, g.First()),
                RoundedPartialTotals = totalBy == TotalType.None ? [] : rounded,
                ActualPartialTotals = totalBy == TotalType.None ? [] : actual,
                Total = rounded.Sum(),
                ActualTotal = actual.Sum(),
                Comments = string.Join("; ", g.Select(a => a.Notes).Where(n => !string.IsNullOrEmpty(n)).Distinct()),
            };
        }).ToList();
        // The sums run before Add, so the totals row does not count itself. ElementAtOrDefault
        // gives 0 for rows without partials. The label goes in the first column, and is omitted
        // when there are no columns.
        object[] totalsNames = totalBy == TotalType.None ? [] : [.. periods];
        nodes.Add(new TagNode
        {
            IsTotalsNode = true,
            Values = columns.Length == 0 ? [] : new() { [columns[0].Name] = translation.Translate("total") },
            RoundedPartialTotals = [.. totalsNames.Select((_, i) => nodes.Sum(n => n.RoundedPartialTotals.ElementAtOrDefault(i)))],
            ActualPartialTotals = [.. totalsNames.Select((_, i) => nodes.Sum(n => n.ActualPartialTotals.ElementAtOrDefault(i)))],
            Total = nodes.Sum(n => n.Total),
            ActualTotal = nodes.Sum(n => n.ActualTotal),
        });

        var format = settings.GetDisplayStatisticsTimeSpanFormat();
        var separator = settings.GetDisplayDecimalSeparator();
        return export
            ? TimeSheetToText.GetExportData(nodes, columns, totalsNames, true, includeNotes, false, separator, format, translation)
            : TimeSheetToText.GetText(nodes, columns, totalsNames, true, includeNotes, false, separator, format, translation);
    }

    /// <summary>
    /// The name of the day's period: the day, the first day of its week (as the settings start weeks) or the month.
    /// </summary>
    private static string GetPeriod(DateOnly date, TotalType totalBy, DayOfWeek firstDayOfWeek) => totalBy switch
    {
        TotalType.Week => date.WeekStart(firstDayOfWeek).ToString("yyyy-MM-dd"),
        TotalType.Month => date.ToString("yyyy-MM"),
        _ => date.ToString("yyyy-MM-dd"),
    };
}
