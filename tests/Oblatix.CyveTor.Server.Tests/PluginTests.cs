using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CyveTor.Server.Plugins.Office365Calendar;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class PluginTests
{
    [Fact]
    public async Task PluginsAreStartedAndListTheirConnections()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();

        // Without signing in the connection endpoints answer 401, so each later call needs the
        // administrator's client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("ui-api/connections/types")).StatusCode);
        Assert.Equal("[]", await admin.GetStringAsync("ui-api/connections/my"));
        // A fresh server offers exactly one connection type; the calendar plugin shows up only
        // under configuration.
        Assert.Equal(["Web source"], (await GetAsync(admin, "ui-api/connections/types")).AsArray().Select(t => (string)t!["name"]!));
        var help = (await GetAsync(admin, "ui-api/connections/help")).AsArray().Single()!;
        Assert.Equal(("CyveTor.Server.WebSource", false), ((string)help["id"]!, (bool)help["isConnected"]!));
        var configuration = (await GetAsync(admin, "ui-api/connections/configuration")).AsArray().Single()!;
        Assert.Equal("private/administration/connectionsConfiguration/office365Calendar/editconfiguration", (string)configuration["actions"]![0]!["url"]!);
    }

    [Fact]
    public async Task WebSourceIsTestedConnectedReadAndDisconnected()
    {
        await using var stubs = await StartStubsAsync();
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var feed = stubs.Urls.First() + "/websource/team";
        // The feed covers the reader's edge cases: a grouped activity, a nameless one crossing
        // midnight, a zero-length one, and one whose start and end carry different offsets.
        await new HttpClient().PostAsJsonAsync(feed, new
        {
            groups = new[] { new { groupId = "g1", name = "Support", color = "rgb(1,2,3)" } },
            activities = new object[]
            {
                new { groupId = "g1", name = "Ticket", startTime = "2025-03-10T08:00:00+01:00", endTime = "2025-03-10T10:00:00+01:00" },
                new { name = (string?)null, startTime = "2025-03-10T23:00:00+01:00", endTime = "2025-03-11T01:00:00+01:00" },
                new { name = "Empty", startTime = "2025-03-10T12:00:00+01:00", endTime = "2025-03-10T12:00:00+01:00" },
                new { name = "Mixed", startTime = "2025-03-10T12:00:00+01:00", endTime = "2025-03-10T13:00:00+02:00" },
            },
        });

        // An empty URL still answers with success, carrying a warning page URL whose message is
        // form-encoded ("+" for spaces, "%3a" for the colon).
        var warning = await PostAsync(admin, "ui-api/webSource/testconnection", new { url = "", title = "" });
        Assert.Equal("public/message?message=Connection+failed%3a+The+web+source+URL+is+required.&messageType=warning", (string)warning["url"]!);
        Assert.EndsWith("messageType=success", (string)(await PostAsync(admin, "ui-api/webSource/testconnection", new { url = feed, title = "" }))["url"]!);
        // A URL that answers but is not a web-source feed fails the test with a warning, not an
        // error status.
        Assert.EndsWith("messageType=warning", (string)(await PostAsync(admin, "ui-api/webSource/testconnection", new { url = stubs.Urls.First() + "/webcat/categories", title = "" }))["url"]!);
        Assert.Equal("connected", (string)(await PostAsync(admin, "ui-api/webSource/settings?id=c1", new { url = feed, title = "Team" }))["name"]!);
        Assert.Equal("Team", (string)(await GetAsync(admin, "ui-api/connections/my"))[0]!["name"]!);

        var timeline = (await server.App.Services.GetRequiredService<ITimelineService>().GetTimelinesAsync()).Single();
        // Expected: "Ticket" is clipped to the 9:00 read start; the nameless activity takes the
        // connection title as name and group and is clipped at the midnight read end. "Empty" has
        // zero length, and so has "Mixed": 12:00+01:00 and 13:00+02:00 are both 11:00 UTC. Neither
        // shows.
        var activities = await ReadAsync(server, timeline, new DateTime(2025, 3, 10, 9, 0, 0), new DateTime(2025, 3, 11));
        Assert.Equal([("Ticket", "Support", 9, 10), ("Team", "Team", 23, 0)],
            activities.Select(a => (a.Name, a.Group!.Name, a.StartTime.Hour, a.EndTime.Hour)));

        // Renaming the connection must rename its timeline too.
        await PostAsync(admin, "ui-api/webSource/settings?id=c1", new { url = feed, title = "Support team" });
        Assert.Equal("Support team", (await server.App.Services.GetRequiredService<ITimelineService>().GetTimelineAsync(timeline.TimelineKey))!.Name);

        // Disconnecting removes both the connection and its timeline.
        await admin.GetAsync("ui-api/webSource/disconnect?id=c1");
        Assert.Equal("[]", await admin.GetStringAsync("ui-api/connections/my"));
        Assert.Null(await server.App.Services.GetRequiredService<ITimelineService>().GetTimelineAsync(timeline.TimelineKey));
    }

    [Fact]
    public async Task Office365SignInThenTheCalendarIsReadInTheMailboxTimeZoneWithARefreshedToken()
    {
        await using var stubs = await StartStubsAsync();
        // Redirects are not followed so each Location of the sign-in flow can be checked and
        // passed on by hand.
        var stub = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(stubs.Urls.First()) };
        // The hosts must point at the stubs before the server starts, and are cleared right after
        // so later servers in the same process use the real hosts.
        Environment.SetEnvironmentVariable("CyveTor__OutsideHosts__login.microsoftonline.com", stubs.Urls.First());
        Environment.SetEnvironmentVariable("CyveTor__OutsideHosts__graph.microsoft.com", stubs.Urls.First());
        await using var server = await RunningServer.StartAsync();
        Environment.SetEnvironmentVariable("CyveTor__OutsideHosts__login.microsoftonline.com", null);
        Environment.SetEnvironmentVariable("CyveTor__OutsideHosts__graph.microsoft.com", null);
        await server.AddAdministratorAsync();
        var admin = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = server.Client.BaseAddress };
        // Reuses the signed-in authorization header on a client that does not follow redirects.
        admin.DefaultRequestHeaders.Authorization = server.SignIn("admin@example.com", "admin-pw").DefaultRequestHeaders.Authorization;
        // March in this zone is UTC+1, so the events at 8:00Z..19:00Z read as 9:00..20:00 local;
        // the 19:45 read end drops only the last, leaving 11.
        await stub.PutAsJsonAsync("stub/office365/timezone", new { value = "Europe/Berlin" });
        for (var i = 0; i < 12; i++)
        {
            // "{i + 8:00}" pads the hour to two digits.
            await stub.PostAsJsonAsync("stub/office365/events", new { subject = "Meeting", start = $"2025-03-10T{i + 8:00}:00:00Z", end = $"2025-03-10T{i + 8:00}:30:00Z", location = "Room 1", categories = new[] { "Blue" } });
        }

        await PostAsync(admin, "ui-api/office365Calendar/editconfiguration", new { clientId = "app-1", clientSecret = "secret" });
        var signIn = await stub.GetAsync((string)(await GetAsync(admin, "ui-api/office365Calendar/getoauthuri"))["url"]!);
        var callback = await admin.GetAsync(signIn.Headers.Location);
        Assert.Equal("/private/administration/myConnections", callback.Headers.Location!.ToString());
        var settings = server.App.Services.GetRequiredService<IPluginServiceProvider>().GetServiceProvider(Office365CalendarPlugin.Id)!.GetRequiredService<SettingsService>();
        var signedIn = settings.GetConnection()!;

        var timeline = (await server.App.Services.GetRequiredService<ITimelineService>().GetTimelineAsync(signedIn.TimelineKey))!;
        var activities = await ReadAsync(server, timeline, new DateTime(2025, 3, 10), new DateTime(2025, 3, 10, 19, 45, 0));
        Assert.Equal(11, activities.Length);
        Assert.Equal(new DateTime(2025, 3, 10, 9, 0, 0), activities[0].StartTime);
        Assert.Equal("Meeting (Room 1) [Blue]", activities[0].Name);
        // A changed refresh token shows the read refreshed the token and stored the new one.
        Assert.NotEqual(signedIn.RefreshToken, settings.GetConnection()!.RefreshToken);
    }

    [Fact]
    public async Task SchedulersStartAndStopWithTheServerPastAFailingOne()
    {
        // The app is built directly, not through RunningServer, so it needs its own data folder.
        var dataFolder = Directory.CreateTempSubdirectory("cyvetor-test-").FullName;
        var app = Program.BuildApp(["start", "--urls", "http://127.0.0.1:0", "--CyveTor:DataFolder=" + dataFolder])!;
        var registry = app.Services.GetRequiredService<PluginSchedulerRegistry>();
        var (failing, working) = (new Scheduler(fail: true), new Scheduler(fail: false));
        // The failing scheduler is registered first; the working one must still start and stop
        // after it throws.
        registry.Register("a", failing);
        registry.Register("b", working);

        await app.StartAsync();
        Assert.Equal(["start"], working.Calls);
        await app.StopAsync();
        await app.DisposeAsync();

        Assert.Equal(["start", "stop"], working.Calls);
        Assert.Equal(["start", "stop"], failing.Calls);
        // Pooled SQLite connections can keep the database files open, which would block deleting
        // the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dataFolder, true);
    }

    private static async Task<WebApplication> StartStubsAsync()
    {
        var stubs = Stubs.StubsProgram.Build(["--urls", "http://127.0.0.1:0"]);
        await stubs.StartAsync();
        return stubs;
    }

    private static Task<ActivityReportActivity[]> ReadAsync(RunningServer server, Timeline timeline, DateTime from, DateTime to) =>
        server.App.Services.GetRequiredService<LocalActivityReaderWithCaching>().GetActivitiesAsync(timeline, from, to, null, default);

    private static async Task<JsonNode> GetAsync(HttpClient client, string url) => JsonNode.Parse(await client.GetStringAsync(url))!;

    /// <summary>
    /// A failing status throws here instead of surfacing later as a JSON parse error.
    /// </summary>
    private static async Task<JsonNode> PostAsync(HttpClient client, string url, object body) =>
        JsonNode.Parse(await (await client.PostAsJsonAsync(url, body)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;

    /// <summary>
    /// Records each call before throwing, so calls to a failing scheduler stay visible.
    /// </summary>
    private sealed class Scheduler(bool fail) : IPluginScheduler
    {
        public List<string> Calls { get; } = [];

        public void Start() => Run("start");

        public void Stop() => Run("stop");

        private void Run(string call)
        {
            Calls.Add(call);
            if (fail)
            {
                throw new InvalidOperationException(call);
            }
        }
    }
}
