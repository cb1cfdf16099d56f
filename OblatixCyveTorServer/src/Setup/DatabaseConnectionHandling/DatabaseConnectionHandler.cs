using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// The steps of the database pages: each tests the databases it is given, writes them to the
/// settings file, starts the database services and returns the page to go to next.
/// </summary>
public class DatabaseConnectionHandler(
    SettingsFileUpdater settingsFile,
    SetupDatabaseServiceProvider setupDatabaseServiceProvider,
    DatabaseServiceProviderFactory databaseServiceProviderFactory)
{
    /// <summary>
    /// SQLite is set up at once (files in the data folder); the other providers go on to the
    /// administrator credentials (new databases) or to the database settings (existing ones).
    /// </summary>
    public Task<string> HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(string provider, bool createNew)
    {
        if (provider != "SQLite")
        {
            return Task.FromResult(createNew ? Urls.DatabaseAdministratorCredentials() : Urls.DatabaseSettings("", false));
        }

        var candidate = settingsFile.GetSnapshot().GetDynamicSettings()
            .Update("database.provider", provider)
            .Delete("database.connectionString")
            .Delete("reporting.database.connectionString");
        return HandleExistingDatabaseAndGetNavigationUrl(candidate, ct => SaveAsync(provider, null, null, ct));
    }

    /// <summary>
    /// Opens both databases that <paramref name="candidate" /> names; only then is
    /// <paramref name="save" /> called and the database services started.
    /// </summary>
    public async Task<string> HandleExistingDatabaseAndGetNavigationUrl(DynamicSettings candidate, Func<CancellationToken, Task> save, CancellationToken cancellationToken = default)
    {
        var settings = new DynamicSettingsSnapshot((SettingsScope.Global, candidate));
        foreach (var databaseType in Enum.GetValues<DatabaseTypes>())
        {
            var (dialect, connectionString) = SqlDatabases.GetConnection(settings, databaseType, Paths.DataFolder);
            await using var connection = dialect.CreateConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        await save(cancellationToken).ConfigureAwait(false);
        await setupDatabaseServiceProvider.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return Urls.Index();
    }

    public Task<string> HandleExistingDatabaseAndGetNavigationUrl(DatabaseSetupConnectionInfo info, CancellationToken cancellationToken)
    {
        using var services = databaseServiceProviderFactory.Create(info.Provider);
        var provider = services.GetRequiredService<ISetupDatabaseProvider>();
        var core = provider.BuildConnectionString(info.ServerName, info.CoreDatabaseName, info.Username, info.Password);
        var reports = provider.BuildConnectionString(info.ServerName, info.ReportsDatabaseName, info.Username, info.Password);
        var candidate = settingsFile.GetSnapshot().GetDynamicSettings()
            .Update("database.provider", info.Provider)
            .Update("database.connectionString", core)
            .Update("reporting.database.connectionString", reports);
        return HandleExistingDatabaseAndGetNavigationUrl(candidate, ct => SaveAsync(info.Provider, core, reports, ct), cancellationToken);
    }

    /// <summary>
    /// Signed in as the administrator, creates the application's login and both databases owned
    /// by it, then goes on as for existing databases.
    /// </summary>
    public async Task<string> HandleCreateDatabaseAndGetNavigationUrl(DatabaseSetupConnectionInfo info, string? adminUser, string? adminPassword, CancellationToken cancellationToken)
    {
        using (var services = databaseServiceProviderFactory.Create(info.Provider))
        using (var connection = await services.GetRequiredService<ISetupDatabaseProvider>().OpenConnectionAsync(info.ServerName, adminUser, adminPassword, cancellationToken).ConfigureAwait(false))
        {
            await connection.CreateLoginAsync(info.Username, info.Password, cancellationToken).ConfigureAwait(false);
            await connection.CreateDatabaseAsync(info.CoreDatabaseName, info.Username, cancellationToken).ConfigureAwait(false);
            await connection.CreateDatabaseAsync(info.ReportsDatabaseName, info.Username, cancellationToken).ConfigureAwait(false);
        }

        return await HandleExistingDatabaseAndGetNavigationUrl(info, cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveAsync(string provider, string? core, string? reports, CancellationToken cancellationToken)
    {
        using var updater = await settingsFile.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
        updater.Update("database.provider", provider);
        updater.Update("database.connectionString", core, UpdateOptions.RemoveIfNull);
        updater.Update("reporting.database.connectionString", reports, UpdateOptions.RemoveIfNull);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
