using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class LeaveTests
{
    private static async Task<JsonNode> GetAsync(HttpClient client, string url) =>
        JsonNode.Parse(await (await client.GetAsync(url)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;

    private static async Task<JsonNode?> PostAsync(HttpClient client, string url, object? body = null)
    {
        var response = await (body == null ? client.PostAsync(url, null) : client.PostAsJsonAsync(url, body));
        var text = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        // An empty response body gives null instead of a parse error.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    [Fact]
    public async Task LeaveTypesAreMadeRenamedCountedAndDeleted()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();

        await PostAsync(admin, "ui-api/leaveType/edit?name=Sick&color=%23f00");
        await PostAsync(admin, "ui-api/leaveType/edit?name=Doctor&color=%2300f");
        // Id 1 is the first type made above, so this call renames Sick.
        await PostAsync(admin, "ui-api/leaveType/edit?id=1&name=Sick%20leave&color=%23f00");
        await PostAsync(admin, "ui-api/leaveType/saveApprovalRequired?approvalRequired=true");
        await server.App.Services.GetRequiredService<LeaveDatabase>().SaveAsync(new Leave(0, 1, 1, new(2025, 3, 3), new(2025, 3, 4)));

        var all = await GetAsync(admin, "ui-api/leaveType/allAdmin");
        // The built-in Annual leave type is listed together with the two made here.
        Assert.Equal(["Annual leave", "Doctor", "Sick leave"], all["leaveTypes"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
        Assert.True(all["approvalRequired"]!.GetValue<bool>());
        Assert.True(all["isLeaveEditAccessAllowed"]!.GetValue<bool>());
        Assert.Equal("Sick leave", (await GetAsync(admin, "ui-api/leaveType?id=1"))["name"]!.GetValue<string>());
        // One leave was saved with type 1, so the confirmation reports 1 affected leave.
        Assert.Equal(1, (await PostAsync(admin, "ui-api/leaveType/confirmDelete?id=1"))!.GetValue<int>());

        await PostAsync(admin, "ui-api/leaveType/delete?id=1");
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("ui-api/leaveType?id=1")).StatusCode);
        // Annual leave and Doctor remain.
        Assert.Equal(2, (await GetAsync(admin, "ui-api/leaveType/allAdmin"))["leaveTypes"]!.AsArray().Count);
    }

    [Fact]
    public async Task AllowancesForTwoYearsGiveTheRemainingDaysOfAHandCount()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var ann = await server.AddUserAsync("ann@example.com");
        var bob = await server.AddUserAsync("bob@example.com");
        // Easter Monday, 1 April 2024, is set as work-free, so it is not counted as a leave day.
        await SetWorkFreeDayAsync(server, new(2024, 4, 1));
        var leaves = server.App.Services.GetRequiredService<LeaveDatabase>();
        // Mon 25 March to Fri 5 April: 10 work days less Easter Monday; 5 of them by the carry-over expiry.
        await leaves.SaveAsync(new Leave(0, ann.UserId, LeaveType.AnnualLeave.Id, new(2024, 3, 25), new(2024, 4, 5)));
        // The expected result counts neither this unapproved leave nor the next one of type 5.
        await leaves.SaveAsync(new Leave(0, ann.UserId, LeaveType.AnnualLeave.Id, new(2024, 5, 6), new(2024, 5, 6), Approved: false));
        await leaves.SaveAsync(new Leave(0, ann.UserId, 5, new(2024, 6, 3), new(2024, 6, 4)));

        await PostAsync(admin, "ui-api/annualLeave/saveAll", new
        {
            year = 2024,
            carryOverExpDate = "2024-03-31",
            users = new object[] { new { ann.UserId, numberOfDays = 20, carryOverDays = 3 }, new { bob.UserId, numberOfDays = 0 } },
        });
        await PostAsync(admin, $"ui-api/annualLeave/edit?userId={ann.UserId}&year=2025&numberOfDays=25");
        await PostAsync(admin, "ui-api/annualLeave/settings", new { enabled = true });

        var all = (await GetAsync(admin, "ui-api/annualLeave/all")).AsArray();
        Assert.Equal([2024, 2025], all.Select(a => a!["year"]!.GetValue<int>()));
        Assert.Equal(3, all[0]!["carryOverDays"]!.GetValue<int>());
        Assert.Equal("ann@example.com", (await GetAsync(admin, "ui-api/annualLeave/year?year=2025"))[0]!["user"]!["username"]!.GetValue<string>());
        // Bob was saved with 0 days for 2024 and is not listed as defined.
        Assert.Equal([ann.UserId], (await GetAsync(admin, "ui-api/annualLeave/usersWithDefined?year=2024")).AsArray().Select(u => u!.GetValue<int>()));
        Assert.True((await GetAsync(admin, "ui-api/annualLeave/settings"))["enabled"]!.GetValue<bool>());

        var remaining = (await PostAsync(admin, "ui-api/annualLeave/remainingPreviousYear", new { currentYear = 2025, userIds = new[] { ann.UserId, bob.UserId } }))!.AsArray();
        // Of the 9 days taken, 5 fall by the expiry but the carry-over covers only 3, so 9 - 3 = 6
        // come off the allowance and 20 - 6 = 14 remain.
        Assert.Equal(20 - (9 - 3), remaining.Single(r => r!["userId"]!.GetValue<int>() == ann.UserId)!["days"]!.GetValue<int>());
        Assert.Equal(0, remaining.Single(r => r!["userId"]!.GetValue<int>() == bob.UserId)!["days"]!.GetValue<int>());
    }

    [Fact]
    public void TakenDaysCountWorkDaysOnceAndUseTheCarryOverUpToItsExpiry()
    {
        Dictionary<DateOnly, WorkDayWithName> workFree = new() { [new(2024, 1, 3)] = new(new(2024, 1, 3), "Holiday") };
        Dictionary<DateOnly, WorkDayWithName> additional = new() { [new(2024, 1, 6)] = new(new(2024, 1, 6), "Saturday worked") };
        // Sat 30 Dec 2023 to Sun 7 Jan 2024 and again Mon 1 to Tue 2 January: in 2024 Mon 1, Tue 2, Thu 4, Fri 5 and Sat 6.
        Interval<DateOnly>[] taken = [Interval.Create(new DateOnly(2023, 12, 30), new DateOnly(2024, 1, 7)), Interval.Create(new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 2))];

        // In 2024 Mon 1, Tue 2, Thu 4, Fri 5 and the worked Sat 6 count. The 3rd is a holiday, the
        // 7th is a Sunday, the 2023 days fall outside the year and the overlap counts once, giving
        // 5 days, none from carry-over.
        Assert.Equal(new AnnualLeaveTaken(5, 0), AnnualLeaveTaken.Create(2024, 0, null, taken, workFree, additional));
        // Four days fall by 5 January but the carry-over is 3, so 3 come from carry-over and 2
        // from the allowance.
        Assert.Equal(new AnnualLeaveTaken(2, 3), AnnualLeaveTaken.Create(2024, 3, new(2024, 1, 5), taken, workFree, additional));
        // Only the 1st and 2nd fall by the expiry, so 2 come from the 10-day carry-over and 3 from
        // the allowance.
        Assert.Equal(new AnnualLeaveTaken(3, 2), AnnualLeaveTaken.Create(2024, 10, new(2024, 1, 2), taken, workFree, additional));
    }

    [Fact]
    public async Task PersonalLeaveChartHasADayTypeForEachLeaveDayAndTotalsPerType()
    {
        await using var server = await RunningServer.StartAsync();
        var ann = await server.AddUserAsync("ann@example.com");
        var client = server.SignIn("ann@example.com", "user-pw");
        var year = DateTime.UtcNow.Year;
        // The chart is expected for the current year, hence the first Friday of March in the year
        // of UtcNow.
        var friday = Enumerable.Range(1, 7).Select(d => new DateOnly(year, 3, d)).First(d => d.DayOfWeek == DayOfWeek.Friday);
        await SetWorkFreeDayAsync(server, friday);
        // Friday (work-free), the weekend, Monday and Tuesday.
        await server.App.Services.GetRequiredService<LeaveDatabase>().SaveAsync(new Leave(0, ann.UserId, LeaveType.AnnualLeave.Id, friday, friday.AddDays(4), true));
        // Another user's leave on the same Friday must not add to Ann's totals or leave items.
        await server.App.Services.GetRequiredService<LeaveDatabase>().SaveAsync(new Leave(0, ann.UserId + 1, LeaveType.AnnualLeave.Id, friday, friday));

        var response = JsonNode.Parse(await (await client.PostAsJsonAsync("ui-request/GetPersonalLeaveChartRequest", new { year = 0 })).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;

        var header = response["headerItems"]!.AsArray().Single()!;
        // Friday to Tuesday is 5 days: Monday and Tuesday are workdays, the Friday is work-free
        // and there are 2 weekend days.
        Assert.Equal([5, 2, 1, 2], new[] { "totalDays", "totalWorkdays", "totalWorkFreeDays", "totalWeekendsDays" }.Select(k => header[k]!.GetValue<int>()));
        var items = response["items"]!.AsArray().Select(i => i!).ToArray();
        var leaveItems = items.Where(i => i["leaveTypesWithUsers"]!.AsArray().Count > 0).ToArray();
        Assert.Equal(5, leaveItems.Length);
        Assert.Equal("Annual leave", leaveItems[0]["leaveTypesWithUsers"]![0]!["type"]!["name"]!.GetValue<string>());
        Assert.Equal([DayWorkTypeModel.WorkFreeDay, DayWorkTypeModel.Weekend, DayWorkTypeModel.Weekend, DayWorkTypeModel.WorkDay, DayWorkTypeModel.WorkDay],
            leaveItems.Select(i => (DayWorkTypeModel)i["dayType"]!["type"]!.GetValue<int>()));
        Assert.Contains(items, i => i["date"]!.GetValue<DateTime>() == friday.ToDateTime(TimeOnly.MinValue) && i["leaveTypesWithUsers"]!.AsArray().Count == 0);
    }

    [Fact]
    public async Task LeaveApprovalMailShowsTheLeaveWithEnglishLabelsWithoutTranslation()
    {
        await using var server = await RunningServer.StartAsync();
        // With the nulls passed here, the rendered mail has no Reason row.
        var model = LeaveApprovalMailTemplateViewModel.Create(new Leave(1, 1, 1, new(2025, 3, 3), new(2025, 3, 4)), "Leave approved", "Approved", true, null, null,
            "Ann", new LeaveType(1, "Sick", "#f00"), "http://localhost/leave", "See", "the leave");

        var html = server.App.Services.GetRequiredService<RazorViewToStringRenderer>().RenderViewToString("LeaveApprovalMailTemplate", model);

        Assert.Contains("<td>Type</td><td>Sick</td>", html);
        // ToLongDateString follows the current culture, so the expected text is built the same way
        // instead of written out.
        Assert.Contains($"<td>From</td><td>{new DateOnly(2025, 3, 3).ToLongDateString()}</td>", html);
        Assert.DoesNotContain("Reason", html);
    }

    private static async Task SetWorkFreeDayAsync(RunningServer server, DateOnly date)
    {
        using var updater = await server.App.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.SetWorkFreeDays([new WorkDayWithName(date, "Holiday")]);
        await updater.CommitAsync();
    }
}
