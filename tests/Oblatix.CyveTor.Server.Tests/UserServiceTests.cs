using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class UserServiceTests
{
    private static async Task<HttpStatusCode> SignInStatusAsync(RunningServer server, string username, string secret) =>
        (await server.SignIn(username, secret).PostAsJsonAsync("ui-request/GetUserClientSettingsRequest", new { })).StatusCode;

    [Fact]
    public async Task NewUsersPastTheLicenceLimitAreArchivedAndGetOrCreateFindsExisting()
    {
        await using var server = await RunningServer.StartAsync();
        var users = server.App.Services.GetRequiredService<IUserService>();

        // With the test server's licence, only the first new user stays active, and every later
        // one, the Windows user included, is archived.
        var first = await users.CreateUserAsync(new CyveTorUser("a@example.com", lockSecret: "l"), default);
        var second = await users.CreateUserAsync(new CyveTorUser("b@example.com", lockSecret: "l"), default);
        var created = await users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-7", @"DOM\carl"), default);
        // A second call with the same SID finds the user made by the first call and reports
        // Existed.
        var found = await users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-7", @"DOM\carl"), default);

        Assert.False(first.Archived);
        Assert.True(second.Archived);
        Assert.True(created is { Existed: false, ServerUser.Archived: true });
        Assert.True(found.Existed);
        Assert.Equal(created.ServerUser.UserId, found.ServerUser.UserId);
        // An unknown CyveTorUser is not created here but throws.
        await Assert.ThrowsAsync<UserNotFoundException>(() => users.GetOrCreateUserAsync(new CyveTorUser("new@example.com"), default));
    }

    [Fact]
    public async Task LockedUserIsUnlockedWithItsSecretAndForgottenPasswordIsResetWithItsSecret()
    {
        await using var server = await RunningServer.StartAsync();
        var users = server.App.Services.GetRequiredService<IUserService>();
        await server.AddUserAsync("ann@example.com", "pw");

        // Once locked, the old password no longer signs in.
        await users.LockUserAsync(new CyveTorUser("ann@example.com", lockSecret: "lock2"), default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInStatusAsync(server, "ann@example.com", "pw"));
        // A wrong lock secret returns null, and only the stored secret unlocks and sets the new
        // password.
        Assert.Null(await users.UnlockUserAsync(new CyveTorUser("ann@example.com", null, "new", "t", "c", "wrong"), default));
        await users.UnlockUserAsync(new CyveTorUser("ann@example.com", null, "new", "t", "c", "lock2"), default);
        Assert.Equal(HttpStatusCode.OK, await SignInStatusAsync(server, "ann@example.com", "new"));

        await users.ForgetPasswordAsync(new CyveTorUser("ann@example.com", passwordResetSecret: "reset") { PasswordResetDate = DateTime.Now }, default);
        // Likewise, a wrong reset secret returns null and only the stored one resets the password.
        Assert.Null(await users.ResetPasswordAsync(new CyveTorUser("ann@example.com", null, "newer", "t", "c", passwordResetSecret: "bad"), default));
        await users.ResetPasswordAsync(new CyveTorUser("ann@example.com", null, "newer", "t", "c", passwordResetSecret: "reset"), default);
        Assert.Equal(HttpStatusCode.OK, await SignInStatusAsync(server, "ann@example.com", "newer"));
    }

    [Fact]
    public async Task EmailChangeRenewsTheDeviceTokenMailErrorsGoToInvitedUsersAndDeactivatedCannotSignIn()
    {
        await using var server = await RunningServer.StartAsync();
        var users = server.App.Services.GetRequiredService<IUserService>();
        var ann = await server.AddUserAsync("ann@example.com", "pw", "token");
        var invited = await users.CreateUserAsync(new CyveTorUser("bob@example.com", lockSecret: "l"), default);

        // The password still works under the new address, but the old device token is refused.
        await users.ChangeUserEmailAsync(ann.UserId, "ann2@example.com", default);
        Assert.Equal(HttpStatusCode.OK, await SignInStatusAsync(server, "ann2@example.com", "pw"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInStatusAsync(server, "ann2@example.com", "token"));

        await users.SetMailErrorAsync(invited.UserId, "Invitation", default);
        // A mail error is only accepted for an invited user, and ann was added with a password.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetMailErrorAsync(ann.UserId, "Report", default));
        Assert.Equal("Invitation", (await server.App.Services.GetRequiredService<IUserDatabase>().GetUserAsync(invited.UserId))!.MailError);

        // The user is read again so the stored record, with the new address, is passed in.
        await users.DeactivateUserAsync((await server.App.Services.GetRequiredService<IUserDatabase>().GetUserAsync(ann.UserId))!, default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInStatusAsync(server, "ann2@example.com", "pw"));
    }

    [Fact]
    public async Task DeleteRemovesTheUserFromTeamsRolesAndSettings()
    {
        await using var server = await RunningServer.StartAsync();
        var services = server.App.Services;
        await server.AddAdministratorAsync("ann@example.com");
        var ann = (await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync()).Single();
        var team = await services.GetRequiredService<TeamDatabase>().SaveAsync(new Team(0, "Dev", [new TeamMember(ann.UserId)]));
        var settings = services.GetRequiredService<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterAsync([SettingsScope.Global, new SettingsScope("User", ann.UserId.ToString())]))
        {
            updater.Update("display.language", "de");
            await updater.CommitAsync();
        }

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime(new CustomWorkTimePrincipals([ann.UserId]))]);
            await updater.CommitAsync();
        }

        var web = new AssignmentGroup(AssignmentGroupType.WebSite, "example.org");
        using (var updater = await services.GetRequiredService<AssignmentUpdaterFactory>().CreateAsync())
        {
            var value = new AssignmentValue(ProductivityType.Productive, null, null, null);
            // Team 3 gets the same assignment so the test can show that only the user's entry is
            // removed.
            updater.Update(new AssignmentKey(new Assignee(AssigneeType.User, ann.UserId), web), value).Update(new AssignmentKey(new Assignee(AssigneeType.Team, 3), web), value);
            await updater.CommitAsync();
        }

        // Delete must remove the user outright, even from the marked-as-deleted records, and clear
        // every reference to the user.
        await services.GetRequiredService<IUserService>().Delete(ann.UserId);

        Assert.Empty(await services.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }));
        Assert.Empty((await services.GetRequiredService<TeamDatabase>().GetAsync(team.TeamId))!.Members);
        Assert.Empty(await services.GetRequiredService<ServerRoleDatabase>().GetUserRolesAsync(ann.UserId));
        Assert.Null(settings.GetSnapshot(ann.UserId, false).Get<string>("display.language"));
        // The custom work time named only ann, so the whole entry goes rather than staying with no
        // principals.
        Assert.Empty(settings.GetSnapshotForGlobalScope().GetWorkTimeCustomWorkTime());
        // The team assignment survives, and only the user's is dropped.
        Assert.Equal([new Assignee(AssigneeType.Team, 3)], (await services.GetRequiredService<ProductivityAssignmentsReader>().GetAsync()).All.Select(a => a.Key.Assignee));
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamedButOne()
    {
        await using var server = await RunningServer.StartAsync();
        var database = server.App.Services.GetRequiredService<IUserDatabase>();
        await database.SaveAsync(ServerUser.CreateNew("Windows", "S-1", @"DOM\ann", null));
        await database.SaveAsync(ServerUser.CreateNew("Windows", "S-2", @"dom\ANN", null));
        await database.SaveAsync(ServerUser.CreateNew("Windows", "S-3", @"DOM\Ann", null));

        await server.App.Services.GetRequiredService<IUserService>().RenameDuplicateUsernames(default);

        // Usernames clash regardless of case. The first saved keeps its name, the second gets
        // "_old" and the third "_old1".
        Assert.Equal([@"DOM\ann", @"dom\ANN_old", @"DOM\Ann_old1"], (await database.GetAllUsersAsync()).Select(u => u.Username));
    }
}
