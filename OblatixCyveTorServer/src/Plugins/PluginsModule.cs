using Autofac;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Plugins;

/// <summary>
/// The plug-in host and the registries the plug-ins fill; the plug-ins start as the container is built.
/// </summary>
public class PluginsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<OutsideHosts>().SingleInstance();
        builder.RegisterType<ConnectionRegistry>().SingleInstance();
        builder.RegisterType<PluginSchedulerRegistry>().SingleInstance();
        builder.RegisterType<PluginSchedulersStartUpService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PluginHost>().AsSelf().As<IPluginServiceProvider>().SingleInstance();
        builder.RegisterBuildCallback(scope => scope.Resolve<PluginHost>().Start(typeof(PluginHost).Assembly));
    }
}
