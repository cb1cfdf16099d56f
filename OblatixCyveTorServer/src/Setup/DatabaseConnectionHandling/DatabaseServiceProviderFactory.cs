namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

public interface IDisposableServiceProvider : IServiceProvider, IDisposable
{
}

/// <summary>
/// The services of one database provider ("PostgreSql" or "MsSql") that the setup uses before
/// the databases exist: its <see cref="ISetupDatabaseProvider" />.
/// </summary>
public class DatabaseServiceProviderFactory
{
    public IDisposableServiceProvider Create(string provider) => new ProviderServices(provider switch
    {
        "PostgreSql" => new PostgreSqlSetupDatabaseProvider(),
        "MsSql" => new MsSqlSetupDatabaseProvider(),
        _ => throw new NotSupportedException("Database provider not supported: " + provider),
    });

    private sealed class ProviderServices(ISetupDatabaseProvider provider) : IDisposableServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(ISetupDatabaseProvider) ? provider : null;

        public void Dispose()
        {
        }
    }
}
