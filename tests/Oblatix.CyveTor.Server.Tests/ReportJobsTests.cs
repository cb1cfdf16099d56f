using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Settings;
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
    private static async Task<(RunningServer Server, HttpClient Admin)> StartWithTwoDaysAsync(Action<IGlobalAppSettingsUpdater>? settings = null)
    {
        var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var (id, key) = await GetTimelineAsync(admin);
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k1")));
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
        Assert.Equal((2, 1), (L(dashboard, "noOfWorkDaysWorked"), L(dashboard, "noOfWorkDaysNotWorked")));
        Assert.Equal(9000 + 18900, L(dashboard, "actualWorkTime"));
        Assert.Equal(3 * 8 * 3600, L(dashboard, "requiredWorkTime"));
        Assert.Equal(27900 - 86400, L(dashboard, "overtime"));
        Assert.Equal((30600, 44550), (L(dashboard, "avgStartTime"), L(dashboard, "avgEndTime")));
        Assert.Equal((13950, 12150, 1800), (L(dashboard, "avgDuration"), L(dashboard, "avgActive"), L(dashboard, "avgAway")));
        Assert.Equal(2, L(dashboard, "noOfEarlyLeaveDays"));
        Assert.Equal(0, L(dashboard, "noOfLateArrivalDays"));
    }
}
