using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class ReportsTests
{
    private static async Task UpdateSettingsAsync(RunningServer server, Action<IGlobalAppSettingsUpdater> update)
    {
        using var updater = await server.App.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        update(updater);
        await updater.CommitAsync();
    }

    [Fact]
    public async Task WeekendsAndWorkFreeDaysAreOffUnlessMadeAdditionalWorkDays()
    {
        await using var server = await RunningServer.StartAsync();
        await UpdateSettingsAsync(server, u =>
        {
            u.SetWorkFreeDays([new WorkDayWithName(new DateOnly(2025, 3, 5), "Holiday"), new WorkDayWithName(new DateOnly(2025, 3, 6), "Bridge")]);
            // The 6th appears in both lists, so the expected result shows the additional work day
            // winning over the work-free day.
            u.SetAdditionalWorkDays([new WorkDayWithName(new DateOnly(2025, 3, 6), null), new WorkDayWithName(new DateOnly(2025, 3, 8), "Stocktaking")]);
        });

        var calendar = server.App.Services.GetRequiredService<RangeServiceProvider>().Create();

        // Days 3 to 9 March 2025 run Monday to Sunday. The 5th is a work-free day, the 6th is
        // overridden by the additional-work-day list, and Saturday the 8th becomes a work day.
        bool[] workDays = [.. Enumerable.Range(3, 7).Select(day => calendar.IsWorkDay(new DateOnly(2025, 3, day)))];
        Assert.Equal([true, true, false, true, true, true, false], workDays);
        Assert.True(calendar.IsWorkFreeDay(new DateOnly(2025, 3, 5)));
        Assert.False(calendar.IsWorkFreeDay(new DateOnly(2025, 3, 9)));
        // Without the second argument only listed work-free days count, so Sunday the 9th is
        // work-free only when it is passed as true.
        Assert.True(calendar.IsWorkFreeDay(new DateOnly(2025, 3, 9), true));
        // Weekend days come back as DateTime values at midnight and include the 8th, even though
        // that Saturday is an additional work day.
        Assert.Equal([new DateTime(2025, 3, 8), new DateTime(2025, 3, 9)], calendar.GetWeekendDays(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 9)));
    }
}
