using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// The database-backed services that the setup pages use; they exist once the settings file names
/// databases that can be opened.
/// </summary>
public interface ISetupDatabaseServiceProvider : IServiceProvider
{
    bool IsInitialized { get; }
}

/// <summary>
/// Holds a child container of the setup's container with the database services, built from the
/// settings file when the setup starts and again each time the databases are chosen; its startup
/// services run while it lives.
/// </summary>
public class SetupDatabaseServiceProvider(
    ILifetimeScope container,
    SettingsFileUpdater settingsFile,
    Action<ContainerBuilder> registerDatabaseServices,
    ILogger<SetupDatabaseServiceProvider> logger)
    : ISetupDatabaseServiceProvider, IHostedService
{
    private readonly AsyncLock _lock = new();
    private ILifetimeScope? _scope;
    private StartupServiceController? _startupServices;

    public bool IsInitialized => _scope != null;

    public object? GetService(Type serviceType) =>
        (_scope ?? throw new InvalidOperationException("The databases are not set up")).ResolveOptional(serviceType);

    /// <summary>
    /// Opens both databases of the settings file (creating their tables) with a new child
    /// container, then starts its services; the former container is stopped first.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);
        await StopCurrentAsync(cancellationToken).ConfigureAwait(false);

        var scope = container.BeginLifetimeScope(registerDatabaseServices);
        try
        {
            foreach (var databaseType in Enum.GetValues<DatabaseTypes>())
            {
                await using var connection = await scope.Resolve<SqlDatabases>().Get(databaseType).OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            }

            var startupServices = new StartupServiceController(scope.Resolve<IEnumerable<IStartupService>>(), scope.Resolve<ILogger<StartupServiceController>>());
            await startupServices.StartAsync(cancellationToken).ConfigureAwait(false);
            (_scope, _startupServices) = (scope, startupServices);
        }
        catch
        {
            await scope.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (settingsFile.GetSnapshot().GetDatabaseProvider() == null)
        {
            return;
        }

        try
        {
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogError(e, "The databases of the settings file could not be opened");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);
        await StopCurrentAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task StopCurrentAsync(CancellationToken cancellationToken)
    {
        if (_scope == null)
        {
            return;
        }

        var scope = _scope;
        _scope = null;
        await _startupServices!.StopAsync(cancellationToken).ConfigureAwait(false);
        await scope.DisposeAsync().ConfigureAwait(false);
    }
}
