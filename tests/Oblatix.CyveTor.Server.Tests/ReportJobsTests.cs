using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;
using static Oblatix.CyveTor.Server.Tests.TimelinesTests;

namespace Oblatix.CyveTor.Server.Tests;

/// <summary>
/// The reports over the activities of <see cref="TimelinesTests.TwoDays" />: Monday 3 March 2025 9:00-11:30 without a
/// break, Tuesday 8:00-12:00 and 13:00-13:15, Wednesday nothing.
/// </summary>
public class ReportJobsTests
{
    /// <summary>
    /// A server with the administrator's <see cref="TimelinesTests.TwoDays" /> and 8 expected hours, and the settings given.
    /// </summary>
    internal static async Task<(RunningServer Server, HttpClient Admin)> StartWithTwoDaysAsync(Action<IGlobalAppSettingsUpdater>? settings = null)
    {
        var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var (id, key) = await GetTimelineAsync(admin);
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k1")));
        // Settings take effect only after CommitAsync.
        using var updater = await server.App.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.SetWorkTimeExpectedWorkHours(new WorkTimeExpectedWorkHours(true, 8));
        settings?.Invoke(updater);
        await updater.CommitAsync();
        return (server, admin);
    }

    private static long L(JsonNode node, string name) => node[name]!.GetValue<long>();

    [Fact]
    public async Task DashboardCountsWorkTimeAttendanceAndOvertimeOverTheWeekDays()
    {
        var (server, admin) = await StartWithTwoDaysAsync();
        await using var _ = server;

        var dashboard = await ReadAsync(await admin.GetAsync("ui-api/analytics/dashboard?from=2025-03-03&to=2025-03-05"));

        Assert.Equal(1, L(dashboard, "noOfAllUsers"));
        // The third weekday has no activity and counts as a work day not worked.
        Assert.Equal((2, 1), (L(dashboard, "noOfWorkDaysWorked"), L(dashboard, "noOfWorkDaysNotWorked")));
        // Work time runs from first to last activity: 2.5 h on the first day and 5 h 15 min
        // (8:00-13:15) on the second, lunch included.
        Assert.Equal(9000 + 18900, L(dashboard, "actualWorkTime"));
        // Three work days of 8 h each.
        Assert.Equal(3 * 8 * 3600, L(dashboard, "requiredWorkTime"));
        Assert.Equal(27900 - 86400, L(dashboard, "overtime"));
        // 30600 is 8:30, the mean of 9:00 and 8:00; 44550 is the mean of 11:30 (41400) and 13:15
        // (47700).
        Assert.Equal((30600, 44550), (L(dashboard, "avgStartTime"), L(dashboard, "avgEndTime")));
        // Active time on the second day is 15300 s (4 h 15 min), so the average active time is
        // (9000 + 15300) / 2; the away time is its one-hour break halved over two days.
        Assert.Equal((13950, 12150, 1800), (L(dashboard, "avgDuration"), L(dashboard, "avgActive"), L(dashboard, "avgAway")));
        // Both worked days count as early leaves even though no required presence is set here.
        Assert.Equal(2, L(dashboard, "noOfEarlyLeaveDays"));
        Assert.Equal(0, L(dashboard, "noOfLateArrivalDays"));
    }

    [Fact]
    public async Task GroupPickersRankTheGroupsOfAKindByTheirTime()
    {
        var (server, admin) = await StartWithTwoDaysAsync();
        await using var _ = server;
        // A second timeline adds a second website with 6 minutes (360 s), so the picker has two to
        // rank.
        var (id, key) = await GetTimelineAsync(admin, environmentId: "desktop");
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", new
        {
            timelineKey = key, newUpdateKey = "n1", groups = new[] { new { id = "g1", displayName = "docs.example.net", displayKey = "docs.example.net", groupType = 3 } },
            activities = new[]
            {
                new { groupId = "g1", startTime = "2025-03-05T09:00:00", endTime = "2025-03-05T09:01:00" },
                new { groupId = "g1", startTime = "2025-03-05T10:00:00", endTime = "2025-03-05T10:05:00" },
            },
        }));

        var webSites = await ReadAsync(await admin.PostAsJsonAsync("ui-request/GetGroupsForPickerRequest", new { groupType = 3 }));
        var apps = await ReadAsync(await admin.PostAsJsonAsync("ui-request/GetGroupsForAutoTagRuleGroupPickerRequest", new { timelineSchemaName = "CyveTor/Applications" }));

        Assert.Equal("example.org", webSites["groups"]![0]!["displayName"]!.GetValue<string>());
        // Ranked by total time, largest first.
        Assert.Equal((2700, 360), (L(webSites["groups"]![0]!, "totalTime"), L(webSites["groups"]![1]!, "totalTime")));
        // The application picker lists application groups only, so the website groups are absent.
        Assert.Single(apps["groups"]!.AsArray());
        Assert.Equal(("code;Visual Studio Code", 21600L), (apps["groups"]![0]!["displayKey"]!.GetValue<string>(), L(apps["groups"]![0]!, "totalTime")));
    }

    [Fact]
    public async Task StartEndReportCountsLateArrivalsAndEarlyLeavesAgainstTheRequiredPresenceWithDetailsAndExport()
    {
        // Required presence 8:30-12:00: the first day starts late at 9:00 and leaves early at
        // 11:30, while the second day meets both.
        var (server, admin) = await StartWithTwoDaysAsync(u => u.SetWorkTimeRequiredPresence(new WorkTimeRequiredPresence(true, new TimeSpan(8, 30, 0), new TimeSpan(12, 0, 0))));
        await using var _ = server;
        var range = new { from = "2025-03-03", to = "2025-03-05", userIds = new[] { "0" }, groupBy = 2 };

        var report = await ReadAsync(await admin.PostAsJsonAsync("ui-request/StartEndReportsRequest", range));
        var details = await ReadAsync(await admin.PostAsJsonAsync("ui-request/StartEndReportDetailsRequest", range));
        var export = await ReadAsync(await admin.GetAsync("ui-api/analytics/startEnd/export?from=2025-03-03&to=2025-03-05&groupBy=2&daysOfWeek=1,2"));

        var row = report["items"]![0]!;
        Assert.Equal((30600, 44550, 13950, 12150), (L(row, "averageStartTime"), L(row, "averageEndTime"), L(row, "duration"), L(row, "averageActiveTime")));
        Assert.Equal((1, 1), (L(row, "daysLateForWork"), L(row, "daysEarlyLeave")));
        Assert.Equal((1, 1), (L(report["header"]!, "totalLateForWork"), L(report["header"]!, "totalEarlyLeave")));
        var tuesday = details["items"]![1]!;
        // The second day's duration diff is 5 h 15 min against 8 h, i.e. -9900 s.
        Assert.Equal((28800, 47700, 18900, 8 * 3600, 18900 - 28800), (L(tuesday, "startTime"), L(tuesday, "endTime"), L(tuesday, "duration"), L(tuesday, "expectedDuration"), L(tuesday, "durationDiff")));
        // The day without activity has no start time.
        Assert.Null(details["items"]![2]!["startTime"]);
        Assert.Equal(3, export.AsArray().Count);
        // Only two weekdays are exported; the second day's row is at index 2, with start and end
        // as "HH:mm" in columns 2 and 3.
        Assert.Equal(("08:00", "13:15"), (export[2]![2]!.GetValue<string>(), export[2]![3]!.GetValue<string>()));
    }

    [Fact]
    public async Task PersonalDashboardShowsTheDayItsProgressUntaggedTimeAndWorkHistory()
    {
        var (server, admin) = await StartWithTwoDaysAsync();
        await using var _ = server;
        var (id, key) = await GetTimelineAsync(admin, "CyveTor/Tags");
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", new
        {
            timelineKey = key, newUpdateKey = "t1", groups = new[] { new { id = "w", displayName = "Work", groupType = 4 } },
            activities = new[] { new { groupId = "w", startTime = "2025-03-04T11:00:00", endTime = "2025-03-04T14:00:00" } },
        }));

        var dashboard = await ReadAsync(await admin.PostAsJsonAsync("ui-request/GetPersonalDashboardRequest", new { date = "2025-03-04" }));

        var (header, progress, untagged, history) = (dashboard["headerData"]!, dashboard["progressData"]!, dashboard["untaggedTimeData"]!, dashboard["workHistoryData"]!);
        // Month overtime adds each worked day's difference from 8 h: -19800 and -9900.
        Assert.Equal((18900, 28800, 9000 - 28800 + 18900 - 28800), (L(header, "workTime"), L(header, "expectedWorkTime"), L(header, "monthOvertime")));
        // The average and longest work time both equal the first day's 9000 s alone.
        Assert.Equal((28800, 47700, 9000, 9000), (L(progress, "startTime"), L(progress, "endTime"), L(progress, "avgWorktime"), L(progress, "longestAtWork")));
        // The 11:00-14:00 tag overlaps 11:00-12:00 and 13:00-13:15, giving 4500 s tagged; the rest
        // of the 15300 s active is untagged.
        Assert.Equal((15300, 4500, 10800), (L(untagged, "activeTime"), L(untagged, "taggedTime"), L(untagged, "untaggedTime")));
        var days = history["days"]!.AsArray();
        // The history spans three whole months; 31 + 28 days come before March, so index 61 is its
        // third day.
        Assert.Equal(31 + 28 + 31, days.Count);
        Assert.Equal("2025-03-03", days[61]!["date"]!.GetValue<string>());
        Assert.Equal(4, L(days[61]!, "dayStatus"));
        Assert.Equal(2, L(days[60]!, "dayStatus"));
    }

    [Fact]
    public async Task DaysStartAtTheShiftAndOnlyWorkDaysExpectHours()
    {
        var (server, admin) = await StartWithTwoDaysAsync(u =>
        {
            // Days start at 4:00, so activity before 4:00 belongs to the previous day.
            u.SetDayStartShift(new DayStartShift(4));
            u.SetWorkFreeDays([new WorkDayWithName(new DateOnly(2025, 3, 6), "Holiday")]);
        });
        await using var _ = server;
        var (id, key) = await GetTimelineAsync(admin, environmentId: "desktop");
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", new
        {
            timelineKey = key, newUpdateKey = "n1", groups = new[] { new { id = "g1", displayName = "Terminal", displayKey = "term", groupType = 1 } },
            activities = new[]
            {
                new { groupId = "g1", startTime = "2025-03-07T22:00:00", endTime = "2025-03-08T01:00:00" },
                new { groupId = "g1", startTime = "2025-03-08T05:00:00", endTime = "2025-03-08T06:00:00" },
            },
        }));

        // The four days run from the Wednesday to the Saturday: work day, holiday, work day,
        // weekend.
        var days = (await server.App.Services.GetRequiredService<DayWorkSummaryReader>()
            .GetAsync(DayWorkSummaryQuery.GroupByUser(new DateOnly(2025, 3, 5), new DateOnly(2025, 3, 8), null, false))).Single().Value;

        Assert.Equal([true, false, true, false], days.Select(d => d.ShouldBeAtWork));
        Assert.Equal([28800L, 0, 28800, 0], days.Select(d => (long)d.ExpectedWorkTime));
        Assert.Null(days[0].DayInterval);
        // The activity from Friday 22:00 to Saturday 1:00 ends before Saturday's 4:00 start, so it
        // all counts on Friday: 22:00 (79200) to 1:00 (3600), 3 h.
        Assert.Equal((new TimeOnlySeconds(79200), new TimeOnlySeconds(3600), 10800L), (days[2].DayInterval!.Start, days[2].DayInterval!.End, (long)days[2].WorkTime));
        // Saturday's activity from 5:00 (18000) counts as one hour on a weekend day, with no hours
        // expected.
        Assert.Equal((new TimeOnlySeconds(18000), 3600L, true), (days[3].DayInterval!.Start, (long)days[3].WorkTime, days[3].IsWeekend));
        Assert.True(days[1].IsWorkFreeDay);
    }
}
