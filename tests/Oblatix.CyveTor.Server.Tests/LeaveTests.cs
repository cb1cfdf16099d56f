using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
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
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    [Fact]
    public async Task LeaveTypesAreMadeRenamedCountedAndDeleted()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();

        await PostAsync(admin, "ui-api/leaveType/edit?name=Sick&color=%23f00");
        await PostAsync(admin, "ui-api/leaveType/edit?name=Doctor&color=%2300f");
        await PostAsync(admin, "ui-api/leaveType/edit?id=1&name=Sick%20leave&color=%23f00");
        await PostAsync(admin, "ui-api/leaveType/saveApprovalRequired?approvalRequired=true");
        await server.App.Services.GetRequiredService<LeaveDatabase>().SaveAsync(new Leave(0, 1, 1, new(2025, 3, 3), new(2025, 3, 4)));

        var all = await GetAsync(admin, "ui-api/leaveType/allAdmin");
        Assert.Equal(["Annual leave", "Doctor", "Sick leave"], all["leaveTypes"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
        Assert.True(all["approvalRequired"]!.GetValue<bool>());
        Assert.True(all["isLeaveEditAccessAllowed"]!.GetValue<bool>());
        Assert.Equal("Sick leave", (await GetAsync(admin, "ui-api/leaveType?id=1"))["name"]!.GetValue<string>());
        Assert.Equal(1, (await PostAsync(admin, "ui-api/leaveType/confirmDelete?id=1"))!.GetValue<int>());

        await PostAsync(admin, "ui-api/leaveType/delete?id=1");
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("ui-api/leaveType?id=1")).StatusCode);
        Assert.Equal(2, (await GetAsync(admin, "ui-api/leaveType/allAdmin"))["leaveTypes"]!.AsArray().Count);
    }
}
