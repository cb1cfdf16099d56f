using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class AdminSettingsTests
{
    /// <summary>
    /// Repeated keys stay as separate fields. The legacy setup test relies on this to post several
    /// weekdays.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    private static async Task<JsonNode> GetJsonAsync(HttpClient client, string url) => JsonNode.Parse(await client.GetStringAsync(url))!;

    [Fact]
    public async Task ScreenshotsAreEnabledReadBackDisabledAndUntouchedUnderOpenIdConnect()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        const string url = "ui-api/screenshotsSettings";

        (await admin.PostAsync(url, Form(("screenshotsEnabled", "true"), ("path", "/srv/shots"), ("isPathDefault", "false"), ("daysLimitValue", "30")))).EnsureSuccessStatusCode();
        // The read-back uses its own names: path becomes dir, and daysLimitValue becomes keepDays.
        Assert.Equal("""{"enabled":true,"dir":"/srv/shots","keepDays":30}""", await admin.GetStringAsync(url));
        (await admin.PostAsync(url, Form(("screenshotsEnabled", "false")))).EnsureSuccessStatusCode();
        // Disabling keeps the stored folder and day limit.
        Assert.Equal("""{"enabled":false,"dir":"/srv/shots","keepDays":30}""", await admin.GetStringAsync(url));

        using (var updater = await server.App.Services.GetRequiredService<SettingsFileUpdater>().GetUpdaterAsync())
        {
            updater.Update("web.authentication.type", "OpenIdConnect");
            await updater.CommitAsync();
        }

        (await admin.PostAsync(url, Form(("screenshotsEnabled", "true"), ("isPathDefault", "true")))).EnsureSuccessStatusCode();
        // Under OpenID Connect the post still succeeds, but the read shows screenshots off, with
        // no folder and no limit.
        Assert.Equal("""{"enabled":false,"dir":null,"keepDays":null}""", await admin.GetStringAsync(url));
    }

    [Fact]
    public async Task ErrorReportReachesTheCollectorAndWhileItIsDownTheLog()
    {
        // A separate stubs host on a port picked at start stands in for the error report
        // collector.
        await using var collector = Stubs.StubsProgram.Build(["--urls", "http://127.0.0.1:0"]);
        await collector.StartAsync();
        await using var server = await RunningServer.StartAsync();
        // This is set after the server has started, so the test depends on the collector URL being
        // read when a report is sent.
        server.App.Configuration["ErrorReports:Url"] = collector.Urls.First() + "/error-reports";
        var admin = await server.AddAdministratorAsync();

        (await admin.PostAsync("ui-api/errorReport", Form(("email", "ann@example.com"), ("comment", "It broke"), ("errorDetails", "at Page.Load")))).EnsureSuccessStatusCode();

        // The collector holds each report as a JSON string under content, which is why it is
        // parsed a second time.
        var reports = await GetJsonAsync(new HttpClient(), collector.Urls.First() + "/error-reports");
        var report = JsonNode.Parse(reports.AsArray().Single()!["content"]!.GetValue<string>())!;
        Assert.Equal(("ann@example.com", "It broke", "at Page.Load"), (report["email"]!.GetValue<string>(), report["comment"]!.GetValue<string>(), report["errorDetails"]!.GetValue<string>()));

        // The logger is attached only now, so the first, successful report cannot satisfy the
        // error assertion.
        using var log = new FakeLoggerProvider();
        server.App.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        // With the collector stopped, the second send fails. The endpoint must still answer with
        // success and log an error under the category CyveTor.
        await collector.StopAsync();
        (await admin.PostAsync("ui-api/errorReport", Form(("comment", "Again")))).EnsureSuccessStatusCode();
        Assert.Contains(log.Collector.GetSnapshot(), r => r.Level == LogLevel.Error && r.Category == "CyveTor");
    }

    [Fact]
    public async Task DeploymentFileCarriesTheClientsTokenAndClientUsersAreChecked()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var client = await server.AddUserAsync("client@example.com");
        await server.AddUserAsync("Carol@Example.com");
        await server.App.Services.GetRequiredService<IUserService>().CreateUserAsync(new CyveTorUser("locked@example.com", null, "pw", "t", "c", "lock"), default);

        // The URL is posted with spaces around it, and the client name is in a different case from
        // the stored user.
        var response = await admin.PostAsync("ui-api/setup", Form(("serverUrl", " http://tracker.example:8080 "), ("dataFolderOption", "custom"), ("dataFolder", "/data"), ("clientUsername", "Client@example.com")));

        Assert.Equal("attachment; filename=CyveTorTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        // The file keeps the username as posted, carries the trimmed URL and holds the existing
        // user's access token.
        var expected = $$$"""{"paths":{"dataDir":"/data"},"server":{"url":"http://tracker.example:8080","username":"Client@example.com","accessToken":"{{{client.Token}}}"}}""";
        Assert.Equal(expected, JsonNode.Parse(await response.Content.ReadAsStringAsync())!.ToJsonString());
        Assert.Equal("http://tracker.example:8080", (await GetJsonAsync(admin, "ui-api/setup"))["server"]!["url"]!.GetValue<string>());
        // A file made for the administrator must carry a token that actually signs in and reads a
        // timeline.
        var adminFile = JsonNode.Parse(await (await admin.PostAsync("ui-api/setup", Form(("serverUrl", "http://tracker.example:8080"), ("clientUsername", "Admin@Example.com")))).Content.ReadAsStringAsync())!;
        await TimelinesTests.GetTimelineAsync(server.SignIn("Admin@Example.com", adminFile["server"]!["accessToken"]!.GetValue<string>()));
        var statuses = new List<string>();
        // Carol is stored in mixed case and the client was posted in mixed case, so both lookups
        // cross case.
        foreach (var user in new[] { "client@example.com", "locked@example.com", "nobody@example.com", "Carol@Example.com" })
        {
            // The password x is none of the users' own, yet existing unlocked users still come
            // back as 0.
            statuses.Add(await admin.GetStringAsync($"ui-api/setup/checkUser?clientUsername={user}&clientPassword=x&updateClientPassword=true"));
        }

        Assert.Equal(["0", "1", "2", "0"], statuses); // Valid, NotFound (locked), Invalid, Valid
    }

    [Fact]
    public async Task ClientUsersAreCheckedOnlyWithTheSetupRight()
    {
        await using var server = await RunningServer.StartAsync();
        await server.AddUserAsync("ann@example.com");

        // An ordinary user gets 403 here, not one of the numeric check results.
        var response = await server.SignIn("ann@example.com", "user-pw").GetAsync("ui-api/setup/checkUser?clientUsername=ann@example.com&clientPassword=x&updateClientPassword=true");

        Assert.Equal(System.Net.HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task LegacyDeploymentFileHoldsThePostedValuesAndAWrongClientPasswordIsInvalid()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();

        var response = await admin.PostAsync("ui-api/setup-obsolete", Form(
            ("licenseType", "trial"), ("serverUrl", "http://tracker.example:8080"), ("publishTagTimeline", "true"), ("publishApplicationsTimeline", "true"),
            ("publishInterval", "300"), ("loadTagsFromServerOption", "enforce"), ("password", " db-pw "), ("dataFolderOption", "custom"), ("dataFolder", "/data"),
            ("checkForNewVersion", "true"), ("awayWhenInactiveFor", "5"), ("showAwayView", "true"), ("trackingScheduleEnabled", "true"),
            ("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "2"), ("trackingScheduleFrom", "8:30"), ("trackingScheduleTo", "17:00"),
            ("applicationTracking", "except"), ("applicationsList", "game.exe\n\n chat.exe"), ("webSiteTracking", "all"),
            ("logOnAs", "custom"), ("clientUsername", @"DOMAIN\ann"), ("clientPassword", "client-pw"), ("updateClientPassword", "true"), ("updatePassword", "true")));

        Assert.Equal("attachment; filename=CyveTorSettings.xml", response.Content.Headers.ContentDisposition!.ToString());
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The legacy file starts with a UTF-8 byte order mark, which is stripped before parsing.
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), bytes[..3]);
        var xml = XElement.Parse(Encoding.UTF8.GetString(bytes[3..]));
        string Value(string path) => xml.XPathValue(path);
        // ComingFromAwayNotification carries the posted showAwayView value.
        Assert.Equal(["/data", "trial", "300", "true", "5", "true"], new[] { "DataDirectory/Path", "License/Value", "TimelinePublisher/PublishInterval", "Upgrade/Check", "UserSettings/AwayWhenInactiveFor", "UserSettings/ComingFromAwayNotification" }.Select(Value));
        // Spaces around the database password are trimmed before it is Base64 encoded.
        Assert.Equal(Convert.ToBase64String("db-pw"u8), Value("Password/Value"));
        var serverXml = xml.Element("Servers")!.Element("CyveTorSettingsServer")!;
        // The option value enforce becomes Enforce in the file, and the client password is Base64
        // encoded like the database one.
        Assert.Equal(["http://tracker.example:8080", @"DOMAIN\ann", Convert.ToBase64String("client-pw"u8), "Enforce"], new[] { "Url", "Username", "Password", "ApproveTagsType" }.Select(n => serverXml.Element(n)!.Value));
        // One schema per publish flag, with tags before applications.
        Assert.Equal(["CyveTor/Tags", "CyveTor/Applications"], serverXml.Descendants("SchemaName").Select(e => e.Value));
        // Blank lines and surrounding spaces in the posted application list are dropped.
        Assert.Equal(["game.exe", "chat.exe"], xml.Descendants("ProcessBlacklist").Elements().Select(e => e.Value));
        // Each chosen weekday gets its own row, with hours padded to two digits: 8:30 becomes
        // 08:30.
        Assert.Equal(["1 08:30 17:00", "2 08:30 17:00"], xml.Descendants("LegacyTrackingScheduleDayDto").Select(d => $"{d.Element("DayOfWeek")!.Value} {d.Element("From")!.Value} {d.Element("To")!.Value}"));

        var stored = await GetJsonAsync(admin, "ui-api/setup-obsolete");
        Assert.Equal("http://tracker.example:8080", stored["servers"]![0]!["url"]!.GetValue<string>());
        // Stored passwords are not returned when the settings are read back.
        Assert.Null(stored["servers"]![0]!["password"]);
        // The legacy check answers true or false, unlike the numeric status of the newer one.
        Assert.Equal("false", await admin.GetStringAsync(@"ui-api/setup-obsolete/checkUser?clientUsername=DOMAIN\ann&clientPassword=wrong&updateClientPassword=true"));
    }
}

internal static class XmlPath
{
    /// <summary>
    /// A missing step yields null, and the next step then throws NullReferenceException.
    /// </summary>
    public static string XPathValue(this XElement element, string path) =>
        path.Split('/').Aggregate(element, (e, name) => e.Element(name)!).Value;
}
