/*
 * Produces the start and end of work report in three forms: a summary for the whole range, details
 * for each group, and rows for an export table. GetAsync and GetDetailsAsync both take one
 * settings snapshot and build a timeline filter for the team and users under
 * Operation.ViewTimelines. Both then run the group day work summary report and hand its result,
 * with the presence and expected-hours settings, to the StartEnd or StartEndDetails factory. The
 * export method calls GetDetailsAsync once per team, or once with no team, and flattens the items
 * into rows after a header row of translated labels. No state is kept between calls besides the
 * injected services.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public class StartEndService
{
    private readonly AnalyticsService _analyticsService;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly TranslationService _translationService;

    public StartEndService(
        AnalyticsService analyticsService,
        RangeServiceProvider rangeServiceProvider,
        GlobalAppSettings globalAppSettings,
        ControllerTimelineFilterFactory controllerTimelineFilterFactory,
        GroupDayWorkSummaryReport groupDayWorkSummaryReport,
        TranslationService translationService)
    {
        _analyticsService = analyticsService;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _translationService = translationService;
    }

    /// <summary>
    /// Returns one aggregate over all groups for the range. The presence start and end bounds are
    /// null when required presence is disabled. The expected work hours are null when that setting
    /// is disabled. The group unit is passed on as its integer value.
    /// </summary>
    public async Task<StartEnd> GetAsync(
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        GroupByUnit groupBy,
        DayOfWeek[] daysOfWeek,
        CancellationToken cancellationToken)
    {
        // Every setting below is read from this one snapshot, so the values stay consistent for
        // the whole call.
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
        var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        var dayStartShift = settingsSnapshot.GetDayStartShift();

        var requiredPresenceEnabled = workTimeRequiredPresence.Enabled;
        var expectedPresenceByUser = settingsSnapshot.GetExpectedPresenceByUser();
        var expectedWorkHoursByUser = settingsSnapshot.GetExpectedWorkHoursByUser();
        var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(
            Operation.ViewTimelines,
            teamId,
            userIds,
            cancellationToken: cancellationToken);

        // A null daysOfWeek array becomes a null set here rather than an empty one, because of the
        // null-conditional call.
        var query = new GroupDayWorkSummaryQuery(
            from,
            to,
            timelineFilter,
            groupBy,
            daysOfWeek?.ToHashSet(),
            null,
            teamId);
        var groupSummaryByDate = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);

        // Presence start and end are converted to seconds with the day start shift applied, so
        // they use the same shifted scale as the summary data.
        return StartEnd.CreateFromResult(
            dayStartShift,
            requiredPresenceEnabled
                ? workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
                : null,
            requiredPresenceEnabled
                ? workTimeRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
                : null,
            expectedWorkHours.Enabled ? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds() : null,
            (int)groupBy,
            expectedPresenceByUser,
            expectedWorkHoursByUser,
            groupSummaryByDate);
    }

    /// <summary>
    /// Builds one StartEndDetails for each group, keyed by the group's Name. Because Dictionary.Add
    /// is used, two groups with the same Name in one result would throw an ArgumentException.
    /// shouldIncludeLeave is passed unchanged to every group's factory call.
    /// </summary>
    public async Task<Dictionary<string, StartEndDetails>> GetDetailsAsync(
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        GroupByUnit groupBy,
        DayOfWeek[] daysOfWeek,
        bool shouldIncludeLeave,
        CancellationToken cancellationToken)
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
        var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        var dayStartShift = settingsSnapshot.GetDayStartShift();

        var requiredPresenceEnabled = workTimeRequiredPresence.Enabled;
        var activeTimeReportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();
        // The report query is used here only for its timelines. The distinct owner user IDs taken
        // from them are given to every group's details.
        var commonQuery = await _analyticsService.CreateReportQueryAsync(
            activeTimeReportGroupTypes,
            teamId,
            userIds,
            cancellationToken,
            false);
        var timelineUserIds = commonQuery.Timelines.Select(a => a.Owner.UserId).Distinct().ToArray();
        // One range service instance is created and shared by all the groups in this call.
        var rangeService = _rangeServiceProvider.Create();
        var expectedPresenceByUser = settingsSnapshot.GetExpectedPresenceByUser();
        var expectedWorkHoursByUser = settingsSnapshot.GetExpectedWorkHoursByUser();
        var workFreeDays = settingsSnapshot.GetWorkFreeDays();
        var additionalWorkDays = settingsSnapshot.GetAdditionalWorkDays();

        var details = new Dictionary<string, StartEndDetails>();

        var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(
            Operation.ViewTimelines,
            teamId,
            userIds,
            cancellationToken: cancellationToken);
        var query = new GroupDayWorkSummaryQuery(
            from,
            to,
            timelineFilter,
            groupBy,
            daysOfWeek?.ToHashSet(),
            null,
            teamId);
        var groupSummaryByDate = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);
        // Each group is wrapped in its own single-entry dictionary. This way CreateFromResult sees
        // only that group's dates and summaries, never the other groups' data.
        foreach(var (group, workSummaryByDate) in groupSummaryByDate)
        {
            details.Add(group.Name, StartEndDetails.CreateFromResult(
                from,
                to,
                dayStartShift,
                expectedWorkHours.Enabled
                    ? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds()
                    : null,
                daysOfWeek,
                requiredPresenceEnabled
                    ? workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
                    : null,
                requiredPresenceEnabled
                    ? workTimeRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
                    : null,
                rangeService,
                timelineUserIds,
                expectedPresenceByUser,
                expectedWorkHoursByUser,
                workFreeDays,
                additionalWorkDays,
                new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>
                {
                    {
                        group,
                        workSummaryByDate
                    }
                },
                shouldIncludeLeave));
        }

        return details;
    }

    /// <summary>
    /// Streams the export table as rows of objects. The first row is always the translated header,
    /// and each later row is one detail item, with columns in the same order as the header. Thanks
    /// to EnumeratorCancellation, a token given through WithCancellation reaches the awaited calls.
    /// </summary>
    public async IAsyncEnumerable<object[]> GetExportTableWithDetailsForUsersAsync(
        DateOnly from,
        DateOnly to,
        int[] teamIds,
        string[] userIds,
        GroupByUnit groupBy,
        DayOfWeek[] daysOfWeek,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var translation = await _translationService.GetTranslationWithoutInvoice(settingsSnapshot.GetDisplayLanguage(), cancellationToken);
        yield return
        [
            translation.Mapper["name"],
            translation.Mapper["date"],
            translation.Mapper["startTime"],
            translation.Mapper["endTime"],
            translation.Mapper["usage.active"],
            translation.Mapper["usage.away"],
            translation.Mapper["administration.worktime.title"],
        ];

        List<KeyValuePair<string, StartEndDetails>> detailsResult;
        // When teamIds is null or empty, one unscoped call covers the given users. Otherwise there
        // is one call per team. Leave is excluded from the export in both branches.
        if(teamIds is not null && teamIds.Length > 0)
        {
            detailsResult = new List<KeyValuePair<string, StartEndDetails>>();
            foreach(var teamId in teamIds)
            {
                var detailResult = await GetDetailsAsync(from, to, teamId, userIds, groupBy, daysOfWeek, false, cancellationToken);
                // Each call is scoped to one team and gives one group per name, or none without
                // data; each team's groups follow the previous team's, so a group name two teams
                // share keeps both teams' rows.
                detailsResult.AddRange(detailResult);
            }
        }
        else
        {
            // The collection expression copies the dictionary's key and value pairs into the list,
            // so both branches produce the same type.
            detailsResult = [.. await GetDetailsAsync(from, to, null, userIds, groupBy, daysOfWeek, false, cancellationToken)];
        }

        // These format settings are read once for the whole export. The date formats are instead
        // read from the snapshot again for each row.
        var displayHourFormat = settingsSnapshot.GetDisplayHourFormat();
        var statisticsTimeSpanFormat = settingsSnapshot.GetDisplayStatisticsTimeSpanFormat();
        var separator = settingsSnapshot.GetDisplayDecimalSeparator();

        // A group whose Items is null yields no rows. Each item is paired with the name of its
        // group, which becomes the first column.
        foreach(var (groupName, item) in detailsResult.SelectMany(a => a.Value.Items ?? Array.Empty<StartEndDetailsItem>(), (a, item) => (Key: a.Key, Item: item)))
        {
            // Start and end are seconds that can lie outside a single day. The double modulo folds
            // any value into 0 to 86399. For example, -3600 gives -3600 % 86400 = -3600, then
            // +86400 = 82800, then % 86400 = 82800, which is 23:00. 90000 gives 93600 % 86400 =
            // 7200 after the first step, then 3600 at the end, which is 01:00. The day offset
            // itself is dropped.
            yield return
            [
                groupName,
                ServerExportHelper.GetDateString(item.Date, settingsSnapshot.GetExportDateTimeFormat(), settingsSnapshot.GetDisplayDateFormat()),
                ServerExportHelper.GetTimeOfDayString((item.StartTime % 86400 + 86400) % 86400, displayHourFormat),
                ServerExportHelper.GetTimeOfDayString((item.EndTime % 86400 + 86400) % 86400, displayHourFormat),
                ServerExportHelper.GetTimespanString(item.AverageActiveTime, statisticsTimeSpanFormat, separator),
                ServerExportHelper.GetTimespanString(item.Duration - item.AverageActiveTime, statisticsTimeSpanFormat, separator),
                ServerExportHelper.GetTimespanString(item.Duration, statisticsTimeSpanFormat, separator),
            ];
        }
    }
}
