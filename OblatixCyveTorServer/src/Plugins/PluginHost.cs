using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Plugins;

namespace Oblatix.CyveTor.Server.Plugins;

/// <summary>
/// Starts every <see cref="PluginAttribute" /> class: its part's <see cref="IServiceConfigurator" />
/// (the one whose namespace, ".Plugins" aside, is the plug-in's) fills a child scope of the server's
/// container, from which the plug-in class is created, and its services are found by its <c>Id</c>.
/// The plug-ins are compiled into the program, whose controllers the server serves.
/// </summary>
public class PluginHost(ILifetimeScope container, OutsideHosts outsideHosts, ILogger<PluginHost> logger)
    : IPluginServiceProvider
{
    private readonly Dictionary<string, IServiceProvider> _plugins = new();

    public IServiceProvider? GetServiceProvider(string pluginId) => _plugins.GetValueOrDefault(pluginId);

    public void Start(params Assembly[] assemblies)
    {
        var types = assemblies.SelectMany(a => a.GetTypes()).ToArray();
        foreach (var pluginType in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
        {
            var id = pluginType.GetField("Id")?.GetRawConstantValue() as string ?? pluginType.FullName!;
            try
            {
                var services = new ServiceCollection();
                services.AddHttpClient();
                services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new OutsideHosts.Handler(outsideHosts)));
                // The server's logging serves the plug-in too.
                services.RemoveAll<ILoggerFactory>();
                services.RemoveAll(typeof(ILogger<>));
                var configurator = types.FirstOrDefault(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsInterface
                    && PartOf(t) == PartOf(pluginType));
                if (configurator != null)
                {
                    ((IServiceConfigurator)Activator.CreateInstance(configurator)!).ConfigureServices(services);
                }

                services.AddSingleton(pluginType);
                var scope = container.BeginLifetimeScope(id, b => b.Populate(services));
                scope.Resolve(pluginType);
                _plugins[id] = scope.Resolve<IServiceProvider>();
                logger.LogInformation("Plug-in {Id} started", id);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not start plug-in {Id}", id);
            }
        }
    }

    private static string PartOf(Type type) => type.Namespace!.Replace(".Plugins", "");
}
