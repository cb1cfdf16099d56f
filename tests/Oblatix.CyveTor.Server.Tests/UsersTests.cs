using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class UsersTests
{
    /// <summary>
    /// Every UI request is posted to "ui-request/" plus its name, with an empty JSON object when
    /// there is no body.
    /// </summary>
    private static Task<HttpResponseMessage> SendAsync(HttpClient client, string request, object? body = null) =>
        client.PostAsJsonAsync("ui-request/" + request, body ?? new { });

    private static async Task<JsonNode> ReadAsync(HttpClient client, string request, object? body = null) =>
        JsonNode.Parse(await (await SendAsync(client, request, body)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;

    [Fact]
    public async Task SignInWithPasswordOrDeviceTokenAndWrongPasswordGets401()
    {
        await using var server = await RunningServer.StartAsync();
        await server.AddUserAsync("ann@example.com", "pw", "token");

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server.SignIn("ann@example.com", "pw"), "GetUserClientSettingsRequest")).StatusCode);
        // The device token authenticates but is refused for UI requests, while a wrong password or
        // no credentials gives 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(server.SignIn("ann@example.com", "token"), "GetUserClientSettingsRequest")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(server.SignIn("ann@example.com", "wrong"), "GetUserClientSettingsRequest")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(server.Client, "GetUserClientSettingsRequest")).StatusCode);
    }

    [Fact]
    public async Task OnlyUiRequestRecordsAreReachableAndAMissingOperationGets403()
    {
        await using var server = await RunningServer.StartAsync();
        var user = await server.AddUserAsync("ann@example.com");
        var client = server.SignIn("ann@example.com", "user-pw");

        // Only request records are routed, so a response type's name gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(client, "GetUserTeamsResponse")).StatusCode);
        // ann is refused this operation with 403, even for her own user id.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(client, "GetUserTeamsRequest", new { user.UserId })).StatusCode);
    }

    [Fact]
    public async Task PrimaryTeamIsChosenAmongTheUsersTeams()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        var ann = await server.AddUserAsync("ann@example.com");
        var teams = server.App.Services.GetRequiredService<TeamDatabase>();
        var dev = await teams.SaveAsync(new Team(0, "Dev", [new TeamMember(ann.UserId)]));
        var ops = await teams.SaveAsync(new Team(0, "Ops", []));

        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(admin, "SetPrimaryTeamRequest", new { ann.UserId, dev.TeamId })).StatusCode);
        // Ops does not include ann, so the primary team must stay Dev.
        await SendAsync(admin, "SetPrimaryTeamRequest", new { ann.UserId, ops.TeamId });

        var response = await ReadAsync(admin, "GetUserTeamsRequest", new { ann.UserId });
        // Only teams the user belongs to are listed.
        Assert.Equal("Dev", response["teams"]!.AsArray().Single()!["name"]!.GetValue<string>());
        Assert.Equal(dev.TeamId, response["primaryTeamId"]!.GetValue<int>());
    }

    [Fact]
    public async Task CanEditAsAnotherUserAndClientSettingsOfTheUser()
    {
        await using var server = await RunningServer.StartAsync();
        var admin = await server.AddAdministratorAsync();
        await server.AddUserAsync("ann@example.com");
        var settings = server.App.Services.GetRequiredService<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            // Client settings are stored as raw JSON in the global scope.
            updater.SetClientSettings(new StoredClientSettings("""{"tracking":{"allowDeleteTrackedDataAndScreenshots":false}}"""));
            await updater.CommitAsync();
        }

        Assert.True((await ReadAsync(admin, "GetCanEditAsAnotherUserRequest"))["canEditAsAnotherUser"]!.GetValue<bool>());
        // The administrator's own client settings reflect the global value false.
        Assert.False((await ReadAsync(admin, "GetUserClientSettingsRequest"))["userClientSettings"]!["allowDeleteTrackedDataAndScreenshots"]!.GetValue<bool>());
    }
}
