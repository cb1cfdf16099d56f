using Autofac;
using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Databases;

/// <summary>
/// The databases named by the settings file, the document database and the stores over it, the
/// app settings and the tenant.
/// </summary>
public class StorageModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Paths.DataFolder is read when this is resolved. HostBuilderFactory.Create sets it before
        // the container is built.
        builder.Register(c => new SqlDatabases(c.Resolve<SettingsFileUpdater>(), Paths.DataFolder)).SingleInstance();
        builder.RegisterType<SqlCoreDocumentDatabase>().SingleInstance();
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<TenantAccessor>().As<ITenantAccessor>().SingleInstance();
        // The startup service depends on every document database registered in the container.
        builder.RegisterType<DocumentDatabasesStartupService>().As<IStartupService>().SingleInstance();

        builder.RegisterProductivityAndCategories();
    }
}

/// <summary>
/// Registers every document store's mapping before the host serves anything.
/// </summary>
public class DocumentDatabasesStartupService(IEnumerable<IDocumentDatabase> documentDatabases) : IStartupService
{
    /// <summary>
    /// Configure runs on every registered document database. An exception from one stops the rest
    /// and comes out of this task; otherwise the result is always success.
    /// </summary>
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        foreach (var documentDatabase in documentDatabases)
        {
            documentDatabase.Configure();
        }

        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
