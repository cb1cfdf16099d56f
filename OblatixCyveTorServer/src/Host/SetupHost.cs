using System.Reactive.Subjects;
using Autofac;
using Oblatix.CyveTor.Server.Databases;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.Host;

/// <summary>
/// The setup wizard: the Blazor pages under Setup/Pages, rendered interactively on the server.
/// The database services live in a child container that exists once the databases are chosen.
/// </summary>
public static class SetupHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = HostBuilderFactory.Create(args, container =>
        {
            container.Register(c => new SetupDatabaseServiceProvider(
                    c.Resolve<ILifetimeScope>(), c.Resolve<SettingsFileUpdater>(), RegisterDatabaseServices, c.Resolve<ILogger<SetupDatabaseServiceProvider>>()))
                .AsSelf().As<ISetupDatabaseServiceProvider>().As<IHostedService>().SingleInstance();
            container.RegisterType<DatabaseServiceProviderFactory>().SingleInstance();
            container.RegisterType<DatabaseConnectionHandler>().SingleInstance();
            container.RegisterType<DatabaseSetupState>().InstancePerLifetimeScope();
            container.RegisterType<SetupAdministrationService>().SingleInstance();
            container.RegisterType<Subject<LoadingContextChanged>>()
                .As<IObservable<LoadingContextChanged>>().As<IObserver<LoadingContextChanged>>().InstancePerLifetimeScope();
        });
        builder.Services.AddConfigSummaries();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // Serves the static assets (blazor.web.js) from a build output too, not only a published one.
        builder.WebHost.UseStaticWebAssets();

        var app = builder.Build();
        app.UseAntiforgery();
        app.MapStaticAssets();
        // The setup has no sign-in (it runs before any user exists), so Index's role requirement is not enforced here.
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode().AllowAnonymous();
        return app;
    }

    /// <summary>
    /// The services over the databases: the server's, and the setup's once the databases are chosen.
    /// </summary>
    public static void RegisterDatabaseServices(ContainerBuilder container)
    {
        container.RegisterModule<StorageModule>();
        container.RegisterModule<ServiceRegistrationModule>();
        container.RegisterModule<UsersModule>();
        container.RegisterModule<TimelinesModule>();
        container.RegisterModule<LeaveModule>();
    }
}
