using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class SetupTests
{
    [Fact]
    public async Task SqliteSetupAndAnAdministratorWhoThenSignsInToTheServer()
    {
        // Both server runs share this folder, so the "start" run finds the settings and SQLite
        // database that setup wrote.
        var dataFolder = Directory.CreateTempSubdirectory("cyvetor-test-").FullName;
        await using (var server = await RunningServer.StartAsync("setup", dataFolder))
        {
            var services = server.App.Services;
            var databaseServices = services.GetRequiredService<ISetupDatabaseServiceProvider>();
            Assert.False(databaseServices.IsInitialized);
            // Before a database is chosen, setup still serves the Blazor page for adding an
            // administrator.
            Assert.Contains("_framework/blazor.web.js", await server.Client.GetStringAsync("/addAdmin"));

            // Selecting SQLite must create the reports database file in the data folder and
            // initialise the database services.
            Assert.Equal(Urls.Index(), await services.GetRequiredService<DatabaseConnectionHandler>().HandleDatabaseProviderSelectedAndGetNavigationUrlAsync("SQLite", true));
            Assert.True(databaseServices.IsInitialized);
            Assert.True(File.Exists(Path.Combine(dataFolder, "CyveTorReports.db")));
            Assert.True((await services.GetRequiredService<IConfigSummary[]>()[1].GetViewModelAsync()).IsRequired);

            // The administrator is added through the database services that setup just created,
            // using the authentication type stored in the settings file.
            var added = await databaseServices.GetRequiredService<SecurityServiceFactory>().Create(services.GetRequiredService<SettingsFileUpdater>().GetSnapshot().GetAuthenticationTypeOrDefault())
                .AddAdministratorAsync("admin@example.com", "admin-pw", default);
            Assert.Equal(AddAdministratorResult.Created, added);
            Assert.Equal(["admin@example.com"], await services.GetRequiredService<SetupAdministrationService>().GetAdministratorsAsync(default));
        }

        await using (var server = await RunningServer.StartAsync("start", dataFolder))
        {
            var response = await server.SignIn("admin@example.com", "admin-pw").PostAsJsonAsync("ui-request/GetUserClientSettingsRequest", new { });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        // Pooled SQLite connections can keep the database files open, which would make deleting
        // the folder fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dataFolder, true);
    }

    [Fact]
    public async Task PostgreSqlNewDatabasesThenExistingOnes()
    {
        var admin = new NpgsqlConnectionStringBuilder(RunningServer.PostgresConnectionString);
        // The eight-hex-digit suffix gives each run its own user and database names, so reruns
        // against the same PostgreSQL server don't collide.
        var name = "setup" + Guid.NewGuid().ToString("N")[..8];
        // The password contains a quote, a semicolon and an equals sign, which exercises quoting
        // in SQL and in connection strings.
        var info = new DatabaseSetupConnectionInfo("PostgreSql", $"{admin.Host}:{admin.Port}", name, "p'w;=", name + "core", name + "reports");

        await using (var server = await RunningServer.StartAsync("setup"))
        {
            var handler = server.App.Services.GetRequiredService<DatabaseConnectionHandler>();
            Assert.Equal(Urls.Index(), await handler.HandleCreateDatabaseAndGetNavigationUrl(info, admin.Username, admin.Password, default));
            Assert.True(server.App.Services.GetRequiredService<ISetupDatabaseServiceProvider>().IsInitialized);
        }

        // A second setup run connects to the databases created by the first run instead of
        // creating them.
        await using (var server = await RunningServer.StartAsync("setup"))
        {
            var handler = server.App.Services.GetRequiredService<DatabaseConnectionHandler>();
            // A failed connection must leave the settings file without a database provider.
            await Assert.ThrowsAsync<PostgresException>(() => handler.HandleExistingDatabaseAndGetNavigationUrl(info with { Password = "wrong" }, default));
            Assert.Null(server.App.Services.GetRequiredService<SettingsFileUpdater>().GetSnapshot().GetDatabaseProvider());

            Assert.Equal(Urls.Index(), await handler.HandleExistingDatabaseAndGetNavigationUrl(info, default));
            // The reports connection string written to settings must name the reports database
            // created above.
            Assert.Contains(name + "reports", server.App.Services.GetRequiredService<SettingsFileUpdater>().GetSnapshot().Get<string>("reporting.database.connectionString"));
        }
    }

    [Fact]
    public async Task WrongAdministratorPasswordIsRefusedWithTheServersMessage()
    {
        var admin = new NpgsqlConnectionStringBuilder(RunningServer.PostgresConnectionString);
        using var services = new DatabaseServiceProviderFactory().Create("PostgreSql");

        var error = await Assert.ThrowsAsync<PostgresException>(() =>
            services.GetRequiredService<ISetupDatabaseProvider>().OpenConnectionAsync($"{admin.Host}:{admin.Port}", admin.Username, "wrong", default));

        // The message shown to the user keeps the PostgreSQL server's own wording.
        Assert.Contains("password authentication failed", ErrorMessageHelper.GetMessage(error, null));
    }
}
