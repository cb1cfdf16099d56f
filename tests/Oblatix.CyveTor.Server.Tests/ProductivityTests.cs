using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using Xunit;
using static Oblatix.CyveTor.Server.Tests.TimelinesTests;

namespace Oblatix.CyveTor.Server.Tests;

public class ProductivityTests
{
    private static async Task<JsonNode?> SendAsync(HttpClient client, string request, object body)
    {
        var response = (await client.PostAsJsonAsync("ui-request/" + request, body)).EnsureSuccessStatusCode();
        // A 204 response has no body to parse.
        return response.StatusCode == HttpStatusCode.NoContent ? null : JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private static string[] Names(JsonNode? categories) => categories!.AsArray().Select(c => c!["name"]!.GetValue<string>()).ToArray();

    [Fact]
    public async Task CustomCategoriesAreCreatedRenamedValidatedAndDeletedWithTheirAssignments()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        // Custom category ids are expected to start at 1001, so "Focus" gets 1001 and "Meetings"
        // 1002.
        await SendAsync(admin, "SaveCategoryRequest", new { categoryName = "Focus", color = "#111111" });
        await SendAsync(admin, "SaveCategoryRequest", new { categoryName = "Meetings", color = "#222222" });
        // Saving with an existing id renames that category instead of adding one.
        await SendAsync(admin, "SaveCategoryRequest", new { id = 1001, categoryName = "Deep work", color = "#333333" });
        var code = new { groupType = 1, groupKey = "code;Visual Studio Code" };
        await SendAsync(admin, "AssignProductivityToGroupsRequest", new { groups = new[] { code }, productivityType = 1, categoryId = 1001 });

        // The list is sorted by name and shows the rename.
        Assert.Equal(["Deep work", "Meetings"], Names((await SendAsync(admin, "GetCategoriesRequest", new { }))!["categoriesForEdit"]));
        // The duplicate check ignores case.
        Assert.Equal("A category with this name already exists.",
            (await SendAsync(admin, "ValidateCategoryNameRequest", new { categoryName = "meetings" }))!["error"]!.GetValue<string>());
        // Validating with the category's own id does not count its current name as a duplicate.
        Assert.Null((await SendAsync(admin, "ValidateCategoryNameRequest", new { categoryId = 1002, categoryName = "meetings" }))!["error"]);

        // Deleting a category clears it from assignments but keeps their productivity type.
        await SendAsync(admin, "DeleteCategoryRequest", new { id = 1001 });
        Assert.Equal(["Meetings"], Names((await SendAsync(admin, "GetCategoriesRequest", new { }))!["categoriesForSelection"]));
        var assignment = (await SendAsync(admin, "GetProductivityAssignmentsForGroupRequest", code))!["assignments"]![0]!;
        Assert.Equal(1, assignment["productivityType"]!.GetValue<int>());
        Assert.Null(assignment["categoryId"]);
    }

    /// <summary>
    /// The administrator (unlicensed, the one active user) with the two days uploaded, and code made productive for
    /// everyone and unproductive for the administrator; with the key of the timeline.
    /// </summary>
    private static async Task<(RunningServer Server, HttpClient Admin, string AdminKey)> StartWithVerdictsAsync()
    {
        var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var (id, key) = await GetTimelineAsync(admin);
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k1")));

        var code = new { groupType = 1, groupKey = "code;Visual Studio Code" };
        await SendAsync(admin, "AssignProductivityToGroupsRequest", new { groups = new[] { code }, productivityType = 1 });
        // Replaces the group's assignments: productive (1) for everyone, with no assignee, and
        // unproductive (2) for user 1.
        await SendAsync(admin, "AssignProductivityToGroupRequest", new
        {
            code.groupType, code.groupKey,
            assignments = new object[] { new { productivityType = 1 }, new { assignee = new { type = 0, id = 1 }, productivityType = 2 } },
        });
        return (server, admin, key);
    }

    [Fact]
    public async Task GroupIsProductiveForEveryoneAndUnproductiveForOneUser()
    {
        var (server, admin, _) = await StartWithVerdictsAsync();
        // A deconstructed tuple element cannot be declared with "await using", so the server is
        // disposed through a discard.
        await using var _ = server;

        var group = (await SendAsync(admin, "GetProductivityAssignmentsForGroupRequest", new { groupType = 1, groupKey = "code;Visual Studio Code" }))!;
        Assert.Equal(["admin@example.com"], group["users"]!.AsArray().Select(u => u!["name"]!.GetValue<string>()).Order());
        Assert.Equal("[null,{\"type\":0,\"id\":1}]", new JsonArray(group["assignments"]!.AsArray().Select(a => a!["assignee"]?.DeepClone()).ToArray()).ToJsonString());
        Assert.Equal([1, 2], group["assignments"]!.AsArray().Select(a => a!["productivityType"]!.GetValue<int>()));
        var top = (await SendAsync(admin, "GetProductivityAssignmentsRequest", new { filter = "" }))!["groups"]!.AsArray();
        // Format is key:type:custom assignments:seconds. The website has no assignment, so its
        // type is empty and its count 0.
        Assert.Equal("code;Visual Studio Code:1:1:21600, example.org::0:2700",
            string.Join(", ", top.Select(g => $"{g!["key"]}:{g["productivityType"]}:{g["noOfCustomAssignments"]}:{g["totalSeconds"]}")));
    }

    [Fact]
    public async Task DayTimelineShowsTheUsersOwnVerdictOverEveryones()
    {
        var (server, admin, adminKey) = await StartWithVerdictsAsync();
        await using var _ = server;

        async Task<string> DayAsync(string key) => string.Join(", ", (await ReadAsync(await admin.GetAsync($"ui-api/analytics/productivity/getActivities?timelineKey=productivity;{key}&date=2025-03-03")))["activities"]!
            .AsArray().Select(a => $"{a!["groupId"]} {a["startTime"]}-{a["endTime"]}"));

        // The day view shows the administrator's own verdict (2), not everyone's (1).
        Assert.Equal("2 2025-03-03T09:00:00-2025-03-03T11:00:00", await DayAsync(adminKey));
        var hours = await server.App.Services.GetRequiredService<UserHourGroupTimeReader>()
            .GetProductivityAsync(new UserHourGroupTimeQuery(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 4), null!, null!, null!)).ToArrayAsync();
        // The user layer wins, so all 21600 s of user 1 count as unproductive.
        Assert.Equal("1 Unproductive 21600",
            string.Join(", ", hours.GroupBy(h => (h.UserId, h.GroupId)).Select(g => $"{g.Key.UserId} {g.Key.GroupId} {g.Sum(h => h.TotalTime).TotalSeconds}")));

        // With only the everyone assignment left, the day view falls back to productive.
        await SendAsync(admin, "AssignProductivityToGroupRequest", new { groupType = 1, groupKey = "code;Visual Studio Code", assignments = new object[] { new { productivityType = 1 } } });
        Assert.Equal("1 2025-03-03T09:00:00-2025-03-03T11:00:00", await DayAsync(adminKey));
    }

    [Fact]
    public async Task CategoriesReportAndDrillDownCountTheTimeOfEachUserInTheCategory()
    {
        var (server, admin, _) = await StartWithVerdictsAsync();
        await using var _ = server;
        await SendAsync(admin, "SaveCategoryRequest", new { categoryName = "Coding", color = "#111111" });
        await SendAsync(admin, "AssignProductivityToGroupsRequest", new { groups = new[] { new { groupType = 1, groupKey = "code;Visual Studio Code" } }, categoryId = 1001 });
        var filter = new { from = "2025-03-03", to = "2025-03-04", userIds = Array.Empty<string>(), categoryName = "Coding", groupByTime = 0, groupByUnit = 2, daysOfWeek = "", hoursOfDay = "" };
        string Totals(JsonNode? rows, string field) => string.Join(" ", rows!.AsArray().Select(r => r![field]!.ToJsonString()));

        var report = (await SendAsync(admin, "GetCategoriesReportRequest", filter))!;
        Assert.Equal("[21600]", Totals(report["categoriesByUser"], "totalTimes"));
        Assert.Equal(21600, report["donutChart"]!["totalTime"]!.GetValue<int>());
        // Hour slots are summed across days: the 9:00 slot has one hour from each of the two days.
        Assert.Equal(2, report["categoriesByHour"]!["chartData"]![0]!["totalHours"]![9]!.GetValue<decimal>());
        // Two rows per day: 2 h on the first day and 4 h on the second, summing to the 21600 s
        // above.
        Assert.Equal("[7200] [14400]", Totals((await SendAsync(admin, "GetCategoriesByTimeRequest", filter))!["rows"], "totalTimes"));
        Assert.Equal("7200 14400", Totals((await SendAsync(admin, "GetSingleCategoryByTimeRequest", filter))!["data"], "totalTime"));
        // Only the second day has coding in the 8:00 slot.
        Assert.Equal(1, (await SendAsync(admin, "GetSingleCategoryByHourRequest", filter))!["data"]!["totalHours"]![8]!.GetValue<decimal>());
        Assert.Equal("21600", Totals((await SendAsync(admin, "GetSingleCategoryByUserRequest", filter))!["data"], "totalTime"));
    }

    [Fact]
    public async Task AutomaticCategoriesGiveTheUnassignedGroupsTheCategoriesTheStandInComputed()
    {
        await using var stubs = Stubs.StubsProgram.Build(["--urls", "http://127.0.0.1:0"]);
        await stubs.StartAsync();
        // The categorization URL must be set before the server starts and is cleared once it has
        // started.
        Environment.SetEnvironmentVariable("WebCat__Url", stubs.Urls.First() + "/webcat");
        await using var server = await RunningServer.StartAsync();
        Environment.SetEnvironmentVariable("WebCat__Url", null);
        var admin = await server.AddAdministratorAsync();
        var (id, key) = await GetTimelineAsync(admin);
        await ReadAsync(await admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", TwoDays(key, null, "k1")));

        await SendAsync(admin, "SaveEnableAutomaticCategoriesRequest", new { enable = true });
        Assert.True((await SendAsync(admin, "GetEnableAutomaticCategoriesRequest", new { }))!["enable"]!.GetValue<bool>());
        await SendAsync(admin, "AssignUnassignedGroupsRequest", new { });
        JsonNode? web = null;
        // Categorization runs in the background, so this polls up to 100 times, 100 ms apart,
        // until the website has an assignment.
        for (var i = 0; i < 100 && web == null; i++, await Task.Delay(100))
        {
            web = (await SendAsync(admin, "GetProductivityAssignmentsForGroupRequest", new { groupType = 3, groupKey = "example.org" }))!["assignments"]!.AsArray().FirstOrDefault();
        }

        var code = (await SendAsync(admin, "GetProductivityAssignmentsForGroupRequest", new { groupType = 1, groupKey = "code;Visual Studio Code" }))!["assignments"]![0]!;
        // Automatic categories are expected to carry ids below the 1001 where custom ones start.
        Assert.Equal((101, 1), (code["categoryId"]!.GetValue<int>(), code["productivityType"]!.GetValue<int>()));
        Assert.Equal(106, web!["categoryId"]!.GetValue<int>());
        Assert.Contains("Development", Names((await SendAsync(admin, "GetCategoriesRequest", new { }))!["categoriesForEdit"]));
        // The run is expected to have ended once the website has its assignment.
        Assert.False((await SendAsync(admin, "GetIsAutomaticCategoriesServiceRunningRequest", new { }))!["isRunning"]!.GetValue<bool>());
    }

    [Fact]
    public void UserLayerOverridesTeamWhichOverridesEveryone()
    {
        var group = new AssignmentGroup(AssignmentGroupType.Application, "code");
        var web = new AssignmentGroup(AssignmentGroupType.WebSite, "example.org");
        Assignment Set(Assignee? assignee, AssignmentGroup g, AssignmentValue value) => new(new AssignmentKey(assignee, g), value);
        // User 1 is in team 7; user 2 has no team.
        var users = new[] { new Shared.Users.ServerUser { UserId = 1, PrimaryTeamId = 7 }, new Shared.Users.ServerUser { UserId = 2 } };

        var effective = AssignmentResolver.GetEffectiveAssignmentsByUserId(users,
        [
            Set(null, group, AssignmentValue.CreateManual(ProductivityType.Productive, 5)),
            Set(null, web, AssignmentValue.CreateAutomatic(ProductivityType.Unproductive, 9)),
            Set(new Assignee(AssigneeType.Team, 7), group, AssignmentValue.CreateManual(ProductivityType.Ignore, null)),
            Set(new Assignee(AssigneeType.User, 1), group, AssignmentValue.CreateManual(ProductivityType.Unproductive, null)),
            Set(new Assignee(AssigneeType.User, 2), web, AssignmentValue.CreateManual(null, 3)),
        ]);

        // User 1: the user's Unproductive overrides team 7's Ignore and everyone's Productive,
        // while category 5 comes from everyone because the more specific layers leave it null.
        Assert.Equal(new AssignmentValue(ProductivityType.Unproductive, 5, null, null), effective[1][group]);
        // User 2 has no team and no own assignment for the group, so everyone's value applies.
        Assert.Equal(new AssignmentValue(ProductivityType.Productive, 5, null, null), effective[2][group]);
        // User 2's own category 3 wins, while the productivity type still comes from everyone's
        // automatic assignment.
        Assert.Equal(3, effective[2][web].CategoryId);
        Assert.Equal(ProductivityType.Unproductive, effective[2][web].ProductivityType);
    }

    [Fact]
    public void MergeTakesTheMoreSpecificFieldsAndManualWinsOverAutomatic()
    {
        var automatic = AssignmentValue.CreateAutomatic(ProductivityType.Productive, 101);
        var merged = automatic.Merge(AssignmentValue.CreateManual(null, 1001));

        // The manual pair fills the first two fields and the automatic pair the last two; each
        // effective field takes the manual value where it is set.
        Assert.Equal(new AssignmentValue(null, 1001, ProductivityType.Productive, 101), merged);
        Assert.Equal(1001, merged.CategoryId);
        Assert.Equal(ProductivityType.Productive, merged.ProductivityType);
        // UpdateManual replaces only the manual pair and keeps the automatic one.
        Assert.Equal(new AssignmentValue(ProductivityType.Ignore, null, ProductivityType.Productive, 101), automatic.UpdateManual(ProductivityType.Ignore, null));
    }

    /// <summary>
    /// Returns each key unchanged so names need no translations.
    /// </summary>
    private class Keys : ITranslation
    {
        public string Translate(string key) => key;
    }

    [Fact]
    public void ProductivityRowsCloseEveryPeriodATimeSkipsAndUnproductiveHoursCountBelowZero()
    {
        UserHourGroupTime<ProductivityType> Time(int day, ProductivityType type) => new(1, new DateOnly(2025, 3, day), new TimeOnlyHours(9), type, new TimeSpanSeconds(3600));
        UserHourGroupTime<ProductivityType>[] times = [Time(3, ProductivityType.Productive), Time(12, ProductivityType.Unproductive)];

        // Weeks start on Wednesday. The first row opens at the range start (day 3), then days 5
        // and 12, with an empty row for day 5.
        var rows = times.CreateProductivityByTimeRows(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 13), GroupByTime.Week, DayOfWeek.Wednesday);
        // With the day starting at 6:00, hour 9 sits at index 3; productive time counts +1 hour
        // and unproductive time -1.
        var byHour = ProductivityByHourModel.Create(ProductivityTypeNames.Get(new Keys()), times, new DayStartShift(6));

        Assert.Equal("3:3600:0 5:0:0 12:0:3600", string.Join(" ", rows.Select(r => $"{r.Date.Day}:{r.Productive.TotalSeconds}:{r.Unproductive.TotalSeconds}")));
        // Periods without time still get rows up to the range end.
        Assert.Equal([3, 5, 12], times[..1].CreateProductivityByTimeRows(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 13), GroupByTime.Week, DayOfWeek.Wednesday).Select(r => r.Date.Day));
        Assert.Equal((6, 1m, -1m), (byHour.DisplayHours[0], byHour.ChartData[0].TotalHours[3], byHour.ChartData[1].TotalHours[3]));
    }
}
