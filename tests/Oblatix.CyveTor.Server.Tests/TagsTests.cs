using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Xunit;
using static Oblatix.CyveTor.Server.Tests.TimelinesTests;

namespace Oblatix.CyveTor.Server.Tests;

public class TagsTests
{
    /// <summary>
    /// UI requests are posted as JSON to "ui-request/" followed by the request name.
    /// </summary>
    private static Task<HttpResponseMessage> SendAsync(HttpClient client, string request, object body) => client.PostAsJsonAsync("ui-request/" + request, body);

    /// <summary>
    /// An administrator whose laptop uploaded two days, with the key of that timeline.
    /// </summary>
    private static async Task<(RunningServer Server, HttpClient Admin, string Key)> StartWithTwoDaysAsync()
    {
        var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var (id, key) = await GetTimelineAsync(admin);
        // The upload uses update key "k1". Callers get back the timeline key, which auto tags
        // refer to.
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k1")));
        return (server, admin, key);
    }

    private static async Task<ActivityReportActivity[]> GetTagsAsync(RunningServer server, int userId = 1)
    {
        var timeline = await server.App.Services.GetRequiredService<ServerTagTimelineService>().GetServerTagTimelineAsync(userId);
        // The null-forgiving operator means callers must have created the user's tag timeline
        // first.
        return await server.App.Services.GetRequiredService<IActivityReportDatabase>().GetActivitiesAsync([timeline!.PublishKey], null, null);
    }

    private static async Task<string> AddCodingAutoTagAsync(RunningServer server, HttpClient admin, string key)
    {
        (await SendAsync(admin, "SaveNewAutoTagRequest", new { timelineKey = key, autoTagName = "Coding", notes = "dev", isGroupKey = true, group = "code;Visual Studio Code" }))
            .EnsureSuccessStatusCode();
        // Saving the first auto tag creates the auto-tag timeline. Its key is what transfers to
        // tags need.
        return (await server.App.Services.GetRequiredService<ServerTagTimelineService>().GetServerTimelineAsync(1, Shared.Timelines.ChangeLogs.Schema.ChangeLogSchemas.AutoTag, default))!.TimelineKey;
    }

    [Fact]
    public async Task TagCombinationListIsSavedAndReadWithTheTagTimelinesCombinations()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        // The stray space before the comma is normalised on save, giving "Work, ClientA".
        await admin.PostAsJsonAsync("api/tagCombinationList", new { tagCombinations = new[] { new { name = "Work ,ClientA", color = "#112233" } } });
        var tags = await server.App.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(new() { UserId = 1 });
        await server.App.Services.GetRequiredService<TagService>().SaveAsync(tags,
            [new TagActivityToSave(null, "Meeting", null, new ActivityTimeInterval(new DateTime(2025, 3, 3, 9, 0, 0), new DateTime(2025, 3, 3, 10, 0, 0)))], TagMode.Add, null, default);

        var saved = await ReadAsync(await admin.GetAsync("api/tagCombinationList"));
        // With getAll=true, combinations found in the tag timeline ("Meeting") are listed after
        // the saved ones.
        var all = await ReadAsync(await admin.GetAsync("api/tagCombinationList?getAll=true"));

        Assert.Equal("Work, ClientA", Assert.Single(saved["tagCombinations"]!.AsArray())!["name"]!.GetValue<string>());
        Assert.Equal(["Work, ClientA", "Meeting"], all["tagCombinations"]!.AsArray().Select(c => c!["name"]!.GetValue<string>()));
        Assert.Equal("Meeting", all["tagCombinations"]![1]!["tags"]![0]!["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task TagAndCombinationColoursChangeAndAnUnknownTagIs404()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var tags = await server.App.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(new() { UserId = 1 });
        await server.App.Services.GetRequiredService<TagService>().SaveAsync(tags,
            [new TagActivityToSave(null, "Work, ClientA", null, new ActivityTimeInterval(new DateTime(2025, 3, 3, 9, 0, 0), new DateTime(2025, 3, 3, 10, 0, 0)))], TagMode.Add, null, default);
        var combination = (await ReadAsync(await admin.GetAsync("api/tagCombinationList?getAll=true")))["tagCombinations"]![0]!;

        // The tag at index 1 of the combination is ClientA. Colours are read back in lower case.
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(admin, "ChangeTagColorRequest", new { groupId = combination["tags"]![1]!["id"]!.GetValue<int>(), newColor = "#FF0000" })).StatusCode);
        // A colour without the leading '#' is accepted and stored with it.
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(admin, "ChangeTagCombinationColorRequest", new { groupListId = combination["id"]!.GetValue<int>(), newColor = "00ff00" })).StatusCode);
        // A combination id is not a tag id, so the tag-colour request answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(admin, "ChangeTagColorRequest", new { groupId = combination["id"]!.GetValue<int>(), newColor = "#FF0000" })).StatusCode);

        combination = (await ReadAsync(await admin.GetAsync("api/tagCombinationList?getAll=true")))["tagCombinations"]![0]!;
        Assert.Equal("#00ff00", combination["color"]!.GetValue<string>());
        Assert.Equal("#ff0000", combination["tags"]![1]!["color"]!.GetValue<string>());
    }

    [Fact]
    public async Task AutoTagsAreAddedReadSavedOneByOneAndWhole()
    {
        var (server, admin, key) = await StartWithTwoDaysAsync();
        await using var _ = server;
        await AddCodingAutoTagAsync(server, admin, key);

        var settings = await ReadAsync(await SendAsync(admin, "GetAutoTagSettingsRequest", new { }));
        var coding = settings["autoTagSettings"]!["autoTags"]![0]!;
        Assert.Equal(4, coding["autoTagModelType"]!.GetValue<int>());
        var id = coding["id"]!.GetValue<string>();
        var rule = new { id = "r1", timeline = new { schemaName = "CyveTor/Applications", timelineKey = "", isTimelineKeyGlobal = false, platform = "" },
            isGroupKey = false, group = "example", createdUtcTime = "2025-01-01T00:00:00" };
        var autoTag = new { id, name = "Reading", notes = "", isBillable = false, color = "#123456", rules = new[] { rule }, autoTagModelType = 0, autoTagModelApplyTo = 0,
            applyToTheseAutoTags = Array.Empty<string>(), order = 1, isEnabled = true };
        (await SendAsync(admin, "SaveAutoTagRequest", new { autoTag })).EnsureSuccessStatusCode();
        var read = await ReadAsync(await SendAsync(admin, "GetAutoTagRequest", new { autoTagId = id }));
        Assert.Equal("Reading", read["autoTag"]!["name"]!.GetValue<string>());
        Assert.Equal("#123456", read["autoTag"]!["color"]!.GetValue<string>());

        (await SendAsync(admin, "SaveAutoTagSettingsRequest", new { autoTagSettings = new { autoTags = new[] { autoTag, autoTag with { id = "2", name = "Other" } }, matchFirst = true } }))
            .EnsureSuccessStatusCode();
        read = await ReadAsync(await SendAsync(admin, "GetAutoTagRequest", new { autoTagId = "2" }));
        Assert.Equal(2, read["autoTag"]!["order"]!.GetValue<int>());
        Assert.Equal(["Reading"], read["otherAutoTagNames"]!.AsArray().Select(n => n!.GetValue<string>()));
    }

    [Fact]
    public async Task AutoTagsAreImportedAndRenamedWithoutBeingSaved()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var json = """{"autoTags":[{"id":"a","name":"Mail","notes":"","isBillable":false,"color":-16776961,"rules":[],"autoTagType":0,"applyTo":0,"applyToTheseAutoTags":[],"isEnabled":true}],"matchFirst":true}""";
        // This builds a minimal auto-tag object for the rename request.
        var tag = (string id, string name, int order, string[] applyTo) => new { id, name, notes = "", isBillable = false, order, rules = Array.Empty<object>(), applyToTheseAutoTags = applyTo };

        var imported = await ReadAsync(await SendAsync(admin, "ImportAutoTagSettingsRequest", new { autoTagSettingsJson = json }));
        var renamed = await ReadAsync(await SendAsync(admin, "GetAutoTagsAfterReplaceRequest", new
        {
            existingAutoTags = new[] { tag("1", "Coding", 1, []), tag("2", "Reading", 2, ["Coding"]), tag("3", "Dev", 3, []) },
            selectedAutoTagIds = new[] { "1" }, find = "coding", replace = "Dev",
        }));

        // The integer colour in the imported JSON comes back as the hex string "#0000ff".
        Assert.Equal("#0000ff", imported["autoTagSettings"]!["autoTags"]![0]!["color"]!.GetValue<string>());
        // Renaming tag 1 to "Dev" matches case-insensitively. The result holds tags 3 and 2 in
        // that order, and tag 2's applyTo reference follows the rename.
        Assert.Equal(["3", "2"], renamed["autoTags"]!.AsArray().Select(t => t!["id"]!.GetValue<string>()));
        Assert.Equal("Dev", renamed["autoTags"]![1]!["applyToTheseAutoTags"]![0]!.GetValue<string>());
        // Neither import nor rename persists anything: the user still has no auto-tag timeline.
        Assert.Null(await server.App.Services.GetRequiredService<ServerTagTimelineService>().GetServerTimelineAsync(1, Shared.Timelines.ChangeLogs.Schema.ChangeLogSchemas.AutoTag, default));
    }

    [Fact]
    public async Task AutoTagsAreCopiedIntoTagsForADayAndForARangeOneRunAtATime()
    {
        var (server, admin, key) = await StartWithTwoDaysAsync();
        await using var _ = server;
        var autoTagKey = await AddCodingAutoTagAsync(server, admin, key);

        (await SendAsync(admin, "TransferAutoTagsToTagsRequest", new { date = "2025-03-03", tagMode = "replace", timelineKey = autoTagKey })).EnsureSuccessStatusCode();
        Assert.Equal(new DateTime(2025, 3, 3, 9, 0, 0), Assert.Single(await GetTagsAsync(server)).StartTime);

        var runner = server.App.Services.GetRequiredService<LongRunningTaskRunner>();
        (await SendAsync(admin, "TransferAutoTagsToTagsForRangeRequest", new { from = "2025-03-03", to = "2025-03-04", tagMode = "Replace", timelineKey = autoTagKey }))
            .EnsureSuccessStatusCode();
        // The range transfer runs in the background under this task key, so the test polls until
        // it finishes.
        while (runner.IsRunning("TransferAutoTagsToTags/1"))
        {
            await Task.Delay(50);
        }

        // A successful run leaves no notification behind for the user.
        Assert.Empty(server.App.Services.GetRequiredService<NotificationService>().GetForUser(1));
        Assert.Equal(["Coding", "Coding"], (await GetTagsAsync(server)).Select(t => t.Group!.Name));
        var hold = new TaskCompletionSource();
        // The held task occupies the task key, so the next range request must be refused. The task
        // is released only after that request returns, which lets the runner finish before
        // disposal.
        runner.StartAndForget("TransferAutoTagsToTags/1", CreateNotification.UserInProgress(1, "held", null, "held", "", ""), _ => hold.Task);
        var refused = await SendAsync(admin, "TransferAutoTagsToTagsForRangeRequest", new { from = "2025-03-03", to = "2025-03-04", tagMode = "Add", timelineKey = autoTagKey });
        hold.SetResult();
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // ReadAsync takes a response, so the refused content is wrapped in a new message to parse
        // it.
        Assert.Equal("AutoTags/DuplicateTransferTask", (await ReadAsync(new HttpResponseMessage { Content = refused.Content }))["taskKeyForTaskTypeAlreadyRunning"]!.GetValue<string>());
    }

    [Fact]
    public async Task ADevicesTagTimelineIsMergedIntoTheServerTagTimelineReplacingWhereItLies()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var tags = await server.App.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(new() { UserId = 1 });
        await server.App.Services.GetRequiredService<TagService>().SaveAsync(tags,
            [new TagActivityToSave(null, "Coding", null, new ActivityTimeInterval(new DateTime(2025, 3, 3, 9, 0, 0), new DateTime(2025, 3, 3, 11, 0, 0)))], TagMode.Add, null, default);
        var (id, key) = await GetTimelineAsync(admin, "CyveTor/Tags");
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", new
        {
            timelineKey = key, newUpdateKey = "t1",
            groups = new[] { new { id = "w", displayName = "Work" }, new { id = "c", displayName = "ClientA" } },
            groupLists = new[] { new { id = "wc", groupIds = new[] { "w", "c" } } },
            activities = new[] { new { groupListId = "wc", textData = "<TagActivityTextData><Notes>call</Notes></TagActivityTextData>", startTime = "2025-03-03T10:00:00", endTime = "2025-03-03T10:30:00" } },
        }));

        // The device's tag timeline can be merged, but merging the server tag timeline into itself
        // is refused.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"ui-api/myTimelines/mergeIntoServerTagTimeline?timelineKey={key}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"ui-api/myTimelines/mergeIntoServerTagTimeline?timelineKey={tags.TimelineKey}", null)).StatusCode);

        var merged = await GetTagsAsync(server);
        // The device's 10:00–10:30 tag replaces that part of the 9:00–11:00 Coding tag, which
        // splits it into three.
        Assert.Equal(["Coding", "Work, ClientA", "Coding"], merged.Select(t => t.Group!.Name));
        Assert.Equal("call", merged[1].Notes);
        // After the merge the device's timeline no longer exists.
        Assert.Null(await server.App.Services.GetRequiredService<ITimelineService>().GetTimelineAsync(key));
    }

    [Fact]
    public async Task AutoTagRulesMatchFirstAppendAbsorbAndFillGaps()
    {
        var (server, _, key) = await StartWithTwoDaysAsync();
        await using var __ = server;
        var rule = (string group, bool isKey) => new AutoTagRule("r", null, isKey, group, null, null, DateTime.UtcNow);
        var tag = (string name, AutoTagType type, AutoTagRule rule) => new AutoTag(name, name, null, false, 0, [rule], type, ApplyTo.All, [], true);
        var settings = new AutoTagSettings(
        [
            tag("Code", AutoTagType.Regular, rule("code;Visual Studio Code", true)),
            tag("Studio", AutoTagType.Regular, rule("Studio", false)),
            tag("Web", AutoTagType.Absorb, rule("example.org", true)),
            tag("Late", AutoTagType.Append, new AutoTagRule("r", null, false, null, "News", null, DateTime.UtcNow)),
        ], 24 * 3600, false, false, true, false);
        var timeline = new Timeline { OwnerId = 1, Properties = new() { [AutoTagSettingsHelper.PropertyName] = new(AutoTagSettingsHelper.PropertyName, Shared.JsonExtensions.ToJson(settings)) } };

        var tags = await server.App.Services.GetRequiredService<AutoTagActivityReader>().GetActivitiesAsync(timeline, new DateTime(2025, 3, 3), new DateTime(2025, 3, 5), null, default);

        // The expected result shows "Code" winning over "Studio" and running unbroken across both
        // days. The example.org time is absorbed into it, and "Late" is appended for 13:00–13:15.
        Assert.Equal([("Code", new DateTime(2025, 3, 3, 9, 0, 0), new DateTime(2025, 3, 4, 13, 0, 0)), ("Code, Late", new DateTime(2025, 3, 4, 13, 0, 0), new DateTime(2025, 3, 4, 13, 15, 0))],
            tags.Select(t => (t.Name!, t.StartTime, t.EndTime)));
    }
}
