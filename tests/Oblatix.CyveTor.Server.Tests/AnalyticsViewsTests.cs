using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Xunit;
using static Oblatix.CyveTor.Server.Tests.TimelinesTests;

namespace Oblatix.CyveTor.Server.Tests;

/// <summary>
/// Overtime, usage, today and timesheet over <see cref="TimelinesTests.TwoDays" /> with 8 expected hours: Monday
/// 3 March 2025 9:00-11:30 all active, Tuesday 8:00-13:15 with 12:00-13:00 away, Wednesday nothing.
/// </summary>
public class AnalyticsViewsTests
{
    private const string Range = "from=2025-03-03&to=2025-03-05";

    private static long[] Numbers(JsonNode? node, params string[] names) => [.. names.Select(n => node![n]!.GetValue<long>())];

    [Fact]
    public async Task OvertimeIsWorkLessExpectedPerGroupAndDayAndExported()
    {
        var (server, admin) = await ReportJobsTests.StartWithTwoDaysAsync();
        await using var _ = server;

        var overtime = await ReadAsync(await admin.GetAsync($"ui-api/analytics/overtime?{Range}&groupBy=User"));
        var days = (await ReadAsync(await admin.GetAsync($"ui-api/analytics/overtime/details?{Range}&groupBy=User")))["admin@example.com"]!.AsArray();
        var export = (await ReadAsync(await admin.GetAsync($"ui-api/analytics/overtime/export?{Range}&groupBy=User"))).AsArray();

        // Work is 9,000 s on Monday plus 18,900 s on Tuesday, with the away hour counted, for
        // 27,900 in all. Expected is 3 × 28,800 = 86,400, so the total is -58,500.
        Assert.Equal([27900, 86400, -58500, 3], Numbers(overtime, "workTime", "expectedWorkTime", "total", "noOfWorkDays"));
        // Monday runs 9:00 (32,400) to 11:30 (41,400). That is 9,000 worked against 28,800
        // expected, giving -19,800.
        Assert.Equal([32400, 41400, 9000, -19800], Numbers(days[0], "startTime", "endTime", "workTime", "overtime"));
        // Wednesday has no work, so its overtime is the whole expected day.
        Assert.Equal(-28800, days[2]!["overtime"]!.GetValue<long>());
        Assert.Equal(4, export.Count);
        // Tuesday is 5:15 worked against 8:00 expected, giving -2:45. Row 0 is the header.
        Assert.Equal("""["admin@example.com","2025-03-04","08:00","13:15","5:15","-2:45"]""", export[2]!.ToJsonString());
    }

    [Fact]
    public async Task UsageCountsActiveInterruptionsAndAwayPerDayAndExportsThem()
    {
        var (server, admin) = await ReportJobsTests.StartWithTwoDaysAsync();
        await using var _ = server;

        var usage = (await ReadAsync(await admin.GetAsync($"ui-api/analytics/usage?{Range}")))[""]!;
        var export = (await ReadAsync(await admin.GetAsync($"ui-api/analytics/usage/export?{Range}&groupBy=User"))).AsArray();

        // Active time excludes away: 9,000 + (18,900 - 3,600) = 24,300.
        Assert.Equal([24300, 1, 3600], Numbers(usage, "active", "interruptions", "away"));
        // 3,600 away over 27,900 total comes to 12.9 percent.
        Assert.Equal(12.9, Math.Round(usage["percentAway"]!.GetValue<double>(), 1));
        Assert.Equal([15300, 1, 3600], Numbers(usage["usageDetailsGridData"]!["items"]![1], "active", "interruptions", "away"));
        // Tuesday's 3,600 away over its 18,900 total is 19.05 percent, shown as 19%.
        Assert.Equal("""["admin@example.com","2025-03-04","4:15","1","1:00","19%"]""", export[2]!.ToJsonString());
    }

    [Fact]
    public async Task ExportsOfTeamsHaveEachTeamsRowsAndNoneForATeamWithoutData()
    {
        var (server, admin) = await ReportJobsTests.StartWithTwoDaysAsync();
        await using var _ = server;
        var teams = server.App.Services.GetRequiredService<TeamDatabase>();
        // Dev holds user 1, who owns the two days. Ops has no members and so no data.
        var (dev, ops) = (await teams.SaveAsync(new Team(0, "Dev", [new TeamMember(1)])), await teams.SaveAsync(new Team(0, "Ops", [])));
        async Task<int> RowsAsync(string export, string groupBy) =>
            (await ReadAsync(await admin.GetAsync($"ui-api/analytics/{export}?{Range}&groupBy={groupBy}&teamIds={dev.TeamId}&teamIds={ops.TeamId}"))).AsArray().Count;

        // The counts include header rows. Ops must add none in either grouping.
        Assert.Equal((7, 4), (await RowsAsync("usage/export", "None"), await RowsAsync("usage/export", "User")));
        Assert.Equal((4, 4), (await RowsAsync("overtime/export", "None"), await RowsAsync("overtime/export", "User")));
        Assert.Equal((4, 4), (await RowsAsync("startEnd/export", "None"), await RowsAsync("startEnd/export", "User")));
    }

    [Fact]
    public async Task TodayGivesARowPerUserWithTheDayAndTheWeekAndMonthBalances()
    {
        var (server, admin) = await ReportJobsTests.StartWithTwoDaysAsync();
        await using var _ = server;

        // A day with no data still yields one row per user.
        var row = Assert.Single((await ReadAsync(await admin.GetAsync("ui-api/analytics/today?date=2025-03-04"))).AsArray())!;
        var none = Assert.Single((await ReadAsync(await admin.GetAsync("ui-api/analytics/today?date=2025-03-05"))).AsArray())!;

        Assert.Equal("Present at work", row["status"]!.GetValue<string>());
        // Tuesday runs 8:00 (28,800) to 13:15 (47,700), with 3,600 of it away.
        Assert.Equal([28800, 47700, 18900, 3600, 28800], Numbers(row, "startTime", "endTime", "duration", "awayDuringWork", "expectedUserWorkHoursInSeconds"));
        // Both balances cover Monday and Tuesday against two expected days. No weekday of March
        // precedes Monday the 3rd, so week and month agree.
        Assert.Equal([27900 - 57600, 27900 - 57600], Numbers(row, "deltaWeek", "deltaMonth"));
        Assert.Equal(19, row["percentAway"]!.GetValue<double>());
        // A day with no time gives 0 / 0, so percentAway arrives as the string NaN.
        Assert.Equal(("Absent", 0L, "NaN"), (none["status"]!.GetValue<string>(), none["duration"]!.GetValue<long>(), none["percentAway"]!.GetValue<string>()));
    }

    [Fact]
    public async Task TimesheetHasARowPerTagCombinationWithDayTotalsAndATotalsRow()
    {
        var (server, admin) = await ReportJobsTests.StartWithTwoDaysAsync();
        await using var _ = server;
        var tags = await server.App.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(new() { UserId = 1 });
        TagActivityToSave Tag(string name, int from, int to) =>
            new(null, name, null, new ActivityTimeInterval(new DateTime(2025, 3, 3, from, 0, 0), new DateTime(2025, 3, 3, to, 0, 0)));
        // The comma splits the name into two tag columns, Work and ClientA.
        await server.App.Services.GetRequiredService<TagService>().SaveAsync(tags, [Tag("Work, ClientA", 9, 11), Tag("Meeting", 11, 12)], TagMode.Add, null, default);

        var text = (await ReadAsync(await admin.GetAsync("ui-api/analytics/timesheet?from=2025-03-03&to=2025-03-04&totalBy=Day"))).AsArray();
        var export = (await ReadAsync(await admin.GetAsync("ui-api/analytics/timesheet?from=2025-03-03&to=2025-03-04&totalBy=Day&export=true"))).AsArray();
        var plain = (await ReadAsync(await admin.GetAsync("ui-api/analytics/timesheet?from=2025-03-03&to=2025-03-04"))).AsArray();

        Assert.Equal(["Tag 1", "Tag 2", "2025-03-03", "2025-03-04", "Total"], text[0]!.AsArray().Select(h => h!["value"]!.GetValue<string>()));
        Assert.Equal("""["Work","ClientA","2:00","0:00","2:00"]""", text[2]!.ToJsonString());
        // The total is 2:00 of Work plus 1:00 of Meeting.
        Assert.Equal("""["Total","","3:00","0:00","3:00"]""", export[3]!.ToJsonString());
        // Without totalBy there are no day columns, only the overall total.
        Assert.Equal("""["Total","","3:00"]""", plain[3]!.ToJsonString());
    }

    [Fact]
    public void TimesheetExportWithNotRoundedTimesHasAHeaderOverEachCell()
    {
        var words = new Translation(null!, null!, new Dictionary<string, string> { ["total"] = "Total", ["timesheet.notRounded"] = "not rounded" });
        var node = new TagNode { RoundedPartialTotals = [900], ActualPartialTotals = [600], Total = 900, ActualTotal = 600 };

        var data = TimeSheetToText.GetExportData([node], [], ["2025-03-03"], true, false, true, ".", default, words);

        // Each date and the total get a not-rounded twin column.
        Assert.Equal(["2025-03-03", "2025-03-03 (not rounded)", "Total", "Total (not rounded)"], data[0]);
        Assert.Equal(4, data[1].Length);
    }

    [Fact]
    public void TimesheetEmailSettingsTravelThroughTheFormAndBecomeTheJob()
    {
        var form = new TimesheetEmailReportModel(null, "Weekly", 2, ["1;laptop-1"], "Tag", 1, true, true, false, true, 900, 1, null, false,
            "a@example.com", "previousWeek", 1, null, null, [DayOfWeek.Monday], "07:30", "xlsx");
        var user = new UserAccessor(new ServerUser { UserId = 1 });

        // Weekly is already taken, so the new settings are named Weekly (1).
        var settings = form.CreateSettings(new HashSet<string> { "Weekly" }, user);
        var job = settings.CreateEmail(new Words());

        // Record equality compares arrays by reference, so the form's own arrays are put back
        // before comparing.
        Assert.Equal(form with { Id = settings.Id, Name = "Weekly (1)" }, settings.CreateModel() with { UserIds = form.UserIds, DaysOfWeek = form.DaysOfWeek });
        Assert.Equal([new(2, null, null), new(null, 1, "laptop-1")], settings.Timesheet.DataSources);
        Assert.Equal(("day", "up", new TimeOnly(7, 30)), (settings.Timesheet.TotalBy, settings.Timesheet.Rounding!.Type, settings.Schedule.TimeOfDay));
        // Column index 1 is named tag 2.
        Assert.Equal((TimesheetDateRangeType.PreviousWeek, TotalType.Day, "tag 2"), (job.Parameters.DateRangeType, job.Parameters.TotalBy, job.Parameters.Columns[0].GetIndexName(1)));
        Assert.Equal("tag 2", (form with { ShowColumns = "tag" }).CreateSettings(new HashSet<string>(), user).CreateEmail(new Words()).Parameters.Columns[0].GetIndexName(1));
    }

    [Fact]
    public void RoundingAndTheDaysOvertimeCounts()
    {
        var quarter = new TimesheetRounding(TimeSpanSeconds.FromSeconds(900), RoundingOption.Nearest, true, false);

        // Nearest quarter hour: 1,349 s rounds down to 900 and 1,350 s up to 1,800. A nonzero 60 s
        // becomes 900 because it may not round to zero, while 0 stays 0.
        Assert.Equal([0, 900, 900, 1800], new long[] { 0, 60, 1349, 1350 }.Select(quarter.Round));
        // Rounding up takes any part of a quarter to the next one, so 901 s become 1,800.
        Assert.Equal(1800, (quarter with { Type = RoundingOption.Up }).Round(901));
        Assert.Equal(0, (quarter with { NeverRoundToZero = false }).Round(60));
        var today = new DateOnly(2025, 3, 5);
        // A past day always counts. Today counts only when the third argument is true.
        Assert.True(OvertimeResult.IsCounted(today.AddDays(-1), today, false));
        Assert.False(OvertimeResult.IsCounted(today, today, false));
        Assert.True(OvertimeResult.IsCounted(today, today, true));
    }

    private record UserAccessor(ServerUser User) : IUserAccessor;

    private class Words : ITranslation
    {
        public string Translate(string key) => key;
    }
}
