using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class StorageTests
{
    /// <summary>
    /// Scopes are listed from general to specific, so values in user 7's scope override global
    /// ones.
    /// </summary>
    private static readonly SettingsScope[] User7 = [SettingsScope.Global, new SettingsScope("User", "7")];

    [Fact]
    public async Task UserScopeOverridesGlobalAndGlobalReadIgnoresIt()
    {
        await using var server = await RunningServer.StartAsync();
        var settings = server.App.Services.GetRequiredService<GlobalAppSettings>();
        await CommitAsync(await settings.GetUpdaterForGlobalScopeAsync(), "display.language", "en");
        await CommitAsync(await settings.GetUpdaterAsync(User7), "display.language", "de");

        // Reading for user 7 picks up the user value, while the global snapshot never sees it.
        Assert.Equal("de", settings.GetSnapshot(7, false).Get<string>("display.language"));
        Assert.Equal("en", settings.GetSnapshotForGlobalScope().Get<string>("display.language"));
        // The parameterless snapshot takes its scopes from the current user context. The context
        // is cleared again so it doesn't stay set for later code.
        UserContext.Current = new UserContext(User7);
        Assert.Equal("de", settings.GetSnapshot().Get<string>("display.language"));
        UserContext.Current = null;

        // Once the user's settings are deleted, reads for that user fall back to the global value.
        await settings.DeleteUserSettingsAsync(7);
        Assert.Equal("en", settings.GetSnapshot(7, false).Get<string>("display.language"));
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSql")]
    public async Task CommitOutlivesARestart(string provider)
    {
        var dataFolder = Directory.CreateTempSubdirectory("cyvetor-test-").FullName;
        // For PostgreSQL the settings file has to exist before the server starts. SQLite needs
        // nothing, because it creates its files in the data folder.
        if (provider == "PostgreSql")
        {
            await PointSettingsFileAtNewPostgresDatabasesAsync(dataFolder);
        }

        await using (var server = await RunningServer.StartAsync(dataFolder: dataFolder))
        {
            var settings = server.App.Services.GetRequiredService<GlobalAppSettings>();
            // Two separate commits make the restart show the later value, 42, and not merely the
            // first write.
            await CommitAsync(await settings.GetUpdaterAsync(), "test.value", 41);
            await CommitAsync(await settings.GetUpdaterAsync(), "test.value", 42);
        }

        await using (var server = await RunningServer.StartAsync(dataFolder: dataFolder))
        {
            Assert.Equal(42, server.App.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().Get<int>("test.value"));
        }

        // The core database file exists only when the SQLite provider is used.
        Assert.Equal(provider == "SQLite", File.Exists(Path.Combine(dataFolder, "CyveTorCore.db")));
    }

    [Fact]
    public async Task StaleDocumentWriteIsRefused()
    {
        await using var server = await RunningServer.StartAsync();
        var database = server.App.Services.GetRequiredService<ProductivityAssignmentsDatabase>();
        var assignment = new Assignment(
            new AssignmentKey(null, new AssignmentGroup(AssignmentGroupType.Application, "code;code")),
            new AssignmentValue(ProductivityType.Productive, 5, null, null));
        // This is the document as read back after the first save, with the version that save
        // produced.
        var saved = (await database.SaveAsync([DatabaseProductivityAssignments.CreateNew(5, [assignment])])).Single();
        // Saving again advances the stored version, so the copy held in saved is now stale.
        await database.SaveAsync([saved with { Assignments = [assignment, assignment] }]);

        // Stale writes are refused even when they would empty the document. A new document for
        // category 5 is refused too, because one already exists.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveAsync([saved]));
        await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveAsync([saved with { Assignments = [] }]));
        await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveAsync([DatabaseProductivityAssignments.CreateNew(5, [assignment])]));
    }

    [Fact]
    public async Task AssignmentsAreSavedReadBackMovedAndEmptiedDocumentsDeleted()
    {
        await using var server = await RunningServer.StartAsync();
        var services = server.App.Services;
        var factory = services.GetRequiredService<AssignmentUpdaterFactory>();
        var reader = services.GetRequiredService<ProductivityAssignmentsReader>();
        var database = services.GetRequiredService<ProductivityAssignmentsDatabase>();
        var site = new AssignmentKey(new Assignee(AssigneeType.Team, 3), new AssignmentGroup(AssignmentGroupType.WebSite, "example.org"));
        var browser = new AssignmentKey(null, new AssignmentGroup(AssignmentGroupType.Application, "chrome;Google Chrome"));
        await CommitAsync(factory, u => u
            .Update(site, new AssignmentValue(ProductivityType.Unproductive, 1001, null, null))
            .Update(browser, new AssignmentValue(null, null, ProductivityType.Productive, 1001)));

        var read = await reader.GetAsync();
        Assert.Contains(new Assignment(site, new AssignmentValue(ProductivityType.Unproductive, 1001, null, null)), read.All);
        Assert.Equal(2, read.All.Count);
        // The entry without an assignee in the application group "chrome;Google Chrome" is dropped
        // from the list without browsers.
        Assert.Equal(site, Assert.Single(read.AllExcludingBrowsers).Key);

        // After the site moves to category 1002, the browser entry still holds category 1001. That
        // leaves one document per category id: 1001 and 1002.
        await CommitAsync(factory, u => u.Update(site, new AssignmentValue(null, 1002, null, null)));
        Assert.Equal([1001, 1002], (await database.GetAllAsync()).Select(d => d.CategoryId!.Value).Order());

        // Emptied documents are deleted rather than kept with no assignments.
        await CommitAsync(factory, u => u.DeleteAll());
        Assert.Empty((await reader.GetAsync()).All);
        Assert.Empty(await database.GetAllAsync());
    }

    /// <summary>
    /// The using block disposes the updater even if the commit throws.
    /// </summary>
    private static async Task CommitAsync(IGlobalAppSettingsUpdater updater, string key, object value)
    {
        using (updater)
        {
            updater.Update(key, value);
            await updater.CommitAsync();
        }
    }

    private static async Task CommitAsync(AssignmentUpdaterFactory factory, Action<AssignmentUpdater> change)
    {
        using var updater = await factory.CreateAsync();
        change(updater);
        await updater.CommitAsync();
    }

    /// <summary>
    /// Creates a Core and a Reports database on the PostgreSQL server that .ci/run starts.
    /// </summary>
    internal static async Task PointSettingsFileAtNewPostgresDatabasesAsync(string dataFolder)
    {
        var server = RunningServer.PostgresConnectionString;
        var settings = new DynamicSettings().Update("database.provider", "PostgreSql");
        await using var connection = new NpgsqlConnection(server);
        await connection.OpenAsync();
        foreach (var key in new[] { "database.connectionString", "reporting.database.connectionString" })
        {
            // GUID format "N" gives hex digits only, so the name can appear unquoted in CREATE
            // DATABASE.
            var name = "cyvetor_" + Guid.NewGuid().ToString("N");
            await using var command = new NpgsqlCommand("CREATE DATABASE " + name, connection);
            await command.ExecuteNonQueryAsync();
            // Each key gets its own database. The connection string keeps the server's host and
            // credentials and replaces only the database name.
            settings.Update(key, new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString);
        }

        // The server reads settings.json from the data folder at start, so it connects to these
        // two databases.
        await File.WriteAllTextAsync(Path.Combine(dataFolder, "settings.json"), settings.Serialize());
    }
}
