using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class TimelinesTests
{
    /// <summary>
    /// A device's timeline of the schema: its legacy id and key.
    /// </summary>
    public static async Task<(int Id, string Key)> GetTimelineAsync(HttpClient device, string schema = "CyveTor/Applications", string environmentId = "laptop-1")
    {
        // Posting the same schema and environment again returns the same timeline, not a new one,
        // as the first test checks.
        var state = await ReadAsync(await device.PostAsJsonAsync("api/timelines", new { schemaName = schema, environmentId, deviceName = "Laptop" }));
        return (state["timelineId"]!.GetValue<int>(), state["timelineKey"]!.GetValue<string>());
    }

    /// <summary>
    /// One application and one web-site activity on each of two days.
    /// </summary>
    public static object TwoDays(string timelineKey, string? currentKey, string newKey) => new
    {
        timelineKey, currentUpdateKey = currentKey, newUpdateKey = newKey, updateData = "sent-" + newKey,
        clientEnvironment = new { deviceName = "Laptop", deviceAddress = "forged" },
        groups = new object[]
        {
            new { id = "g1", displayName = "Visual Studio Code", displayKey = "code;Visual Studio Code", groupType = 1 },
            new { id = "g2", displayName = "example.org", displayKey = "example.org", groupType = 3 },
        },
        activities = new object[]
        {
            new { groupId = "g1", displayName = "Program.cs", startTime = "2025-03-03T09:00:00", endTime = "2025-03-03T11:00:00" },
            new { groupId = "g2", displayName = "Docs", startTime = "2025-03-03T11:00:00", endTime = "2025-03-03T11:30:00" },
            new { groupId = "g1", displayName = "Test.cs", startTime = "2025-03-04T08:00:00", endTime = "2025-03-04T12:00:00" },
            new { groupId = "g2", displayName = "News", startTime = "2025-03-04T13:00:00", endTime = "2025-03-04T13:15:00" },
        },
    };

    /// <summary>
    /// EnsureSuccessStatusCode throws on any error status, so tests that expect 403, 404 or 409
    /// read StatusCode directly instead of using this.
    /// </summary>
    public static async Task<JsonNode> ReadAsync(HttpResponseMessage response) =>
        JsonNode.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;

    /// <summary>
    /// The same flow must hold on both storage providers.
    /// </summary>
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSql")]
    public async Task DeviceGetsItsTimelineUploadsTwoDaysAndReadsBackItsState(string provider)
    {
        // Only PostgreSql needs a data folder, with a settings file pointing at new databases;
        // SQLite starts with no data folder given.
        var dataFolder = provider == "PostgreSql" ? Directory.CreateTempSubdirectory("cyvetor-test-").FullName : null;
        if (dataFolder != null)
        {
            await StorageTests.PointSettingsFileAtNewPostgresDatabasesAsync(dataFolder);
        }

        await using var server = await RunningServer.StartAsync(dataFolder: dataFolder);
        var device = await server.AddAdministratorAsync();
        var (id, key) = await GetTimelineAsync(device);

        // A fresh timeline has no current update key yet, so the first upload sends null.
        var posted = await ReadAsync(await device.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k1")));
        var state = await ReadAsync(await device.GetAsync($"api/timelines/{id}/activityUpdates"));

        Assert.Equal("k1", posted["updateKey"]!.GetValue<string>());
        Assert.Equal("sent-k1", state["updateData"]!.GetValue<string>());
        // Asking again with the same schema and environment must give back the same legacy id.
        Assert.Equal(id, (await GetTimelineAsync(device)).Id);
        var publishKey = state["publishKey"]!.GetValue<string>();
        // Report rows are looked up by the publish key from the state, not by the legacy id.
        var rows = await server.App.Services.GetRequiredService<IActivityReportDatabase>().GetActivitiesAsync([publishKey], null, null);
        // Group type 1 comes back as Application and 3 as WebSite, and the rows keep the upload
        // order, which here is also start-time order.
        Assert.Equal([ReportGroupType.Application, ReportGroupType.WebSite, ReportGroupType.Application, ReportGroupType.WebSite], rows.Select(r => r.Group!.ReportGroupType));
        Assert.Equal("example.org", rows[3].Group!.Key);
        // The local time sent, 2025-03-04T13:15:00, is stored unchanged with no offset applied.
        Assert.Equal(new DateTime(2025, 3, 4, 13, 15, 0), rows[3].EndTime);
    }

    [Fact]
    public async Task AStaleUpdateKeyOrAHeldLockGets409AndChangesNothing()
    {
        await using var server = await RunningServer.StartAsync();
        var device = await server.AddAdministratorAsync();
        var (id, key) = await GetTimelineAsync(device);
        await ReadAsync(await device.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k1")));

        // After k1 is stored, a null current key is stale and must be refused.
        Assert.Equal(HttpStatusCode.Conflict, (await device.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k2"))).StatusCode);
        // A zero timeout takes the lock at once, and it is held until the using block ends.
        using (await server.App.Services.GetRequiredService<TimelineLockService>().LockTimelineForUpdateAsync(key, TimeSpan.Zero, default))
        {
            Assert.True((await ReadAsync(await device.GetAsync($"api/timelines/{id}/activityUpdates")))["isLocked"]!.GetValue<bool>());
            // While the lock is held, even the correct current key k1 is refused.
            Assert.Equal(HttpStatusCode.Conflict, (await device.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, "k1", "k2"))).StatusCode);
        }

        // Neither refused upload may replace the stored key.
        Assert.Equal("k1", (await ReadAsync(await device.GetAsync($"api/timelines/{id}/activityUpdates")))["updateKey"]!.GetValue<string>());
    }

    [Fact]
    public async Task OnlyTheOwnerUploadsAndOnlyViewersReadTheState()
    {
        await using var server = await RunningServer.StartAsync();
        await server.AddUserAsync("ann@example.com");
        var ann = server.SignIn("ann@example.com", "device-token");
        var timelines = server.App.Services.GetRequiredService<ITimelineService>();
        // The timeline is made through the service, so it belongs to someone other than ann.
        var bobs = await timelines.CreateTimelineAsync(new CreateTimeline("bobs", null, null, 99, null, ChangeLogSchemas.Application, null, null, null));
        // The HTTP routes take the legacy numeric id, so it is looked up from the publish key.
        var id = await server.App.Services.GetRequiredService<LegacyTimelineDatabase>().GetLegacyTimelineIdAsync(bobs.PublishKey);

        Assert.Equal(HttpStatusCode.Forbidden, (await ann.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays("bobs", null, "k1"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ann.GetAsync($"api/timelines/{id}/activityUpdates")).StatusCode);
        // An unknown id gives 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await ann.GetAsync("api/timelines/999/activityUpdates")).StatusCode);
        // The refused upload must leave no update key behind.
        Assert.Null((await timelines.GetTimelineAsync("bobs"))!.DeviceUpdateState.UpdateKey);
    }

    [Fact]
    public async Task AnExternalTimelineIsReadThroughTheReaderOfItsSource()
    {
        await using var server = await RunningServer.StartAsync();
        var services = server.App.Services;
        // The reader is registered under the same name as the TimelineSource below, which is how
        // the timeline finds it.
        services.GetRequiredService<TimelineSourceRegistry>().RegisterExternalSourceActivityReader("Test/Calendar", new CalendarReader());
        var timeline = await services.GetRequiredService<ITimelineService>().CreateTimelineAsync(CreateTimeline.External("cal", null, new SystemEnvironment(), 1, "Calendar",
            ChangeLogSchemas.Group.CreateInherited("Test/Calendar", new Version(1, 0)), null, SystemEnvironment.CreateCurrent(SystemInfo.Current), new TimelineSource("Test/Calendar", null)));

        // The range covers 3 March only, so the reader yields a standup from 09:00 to 10:00 that
        // day.
        var activities = await services.GetRequiredService<LocalActivityReaderWithCaching>().GetActivitiesAsync(timeline, new DateTime(2025, 3, 3), new DateTime(2025, 3, 4), null, default);

        var activity = Assert.Single(activities);
        // The group name comes from the timeline's name, "Calendar", not from "cal".
        Assert.Equal(("Standup", "Calendar", new DateTime(2025, 3, 3, 9, 0, 0)), (activity.Name, activity.Group!.Name, activity.StartTime));
    }

    /// <summary>
    /// A calendar with a standup from nine to ten on the first day asked for.
    /// </summary>
    private class CalendarReader : IExternalSourceActivityReader
    {
        /// <summary>
        /// The end of the range is ignored. From 2025-03-03 00:00 this gives 09:00 to 10:00 on that
        /// day.
        /// </summary>
        public Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, CancellationToken cancellationToken) =>
            Task.FromResult(new[] { new ExternalSourceActivity("1", new ExternalSourceGroup("g", timeline.Name!, "#000000"), "Standup", fromLocalTime.AddHours(9), fromLocalTime.AddHours(10)) });
    }
}
