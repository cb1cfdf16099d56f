/*
 * Registers the plug-in's services as singletons. These include ConnectionProvider,
 * GarbageCollector and the SettingsService that the controller looks up.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using CyveTor.Server.Plugins.WebSource.Settings;
using CyveTor.Server.Plugins.WebSource.DataAccess;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.WebSource
{
    public class WebSourcePluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<ConnectionProvider>();
            services.AddSingleton<GarbageCollector>();
            // Built with PluginRoot so that generated links point at the controller's
            // "ui-api/webSource" routes.
            services.AddSingleton(new ConnectionUrls(Urls.PluginRoot));
            services.AddSingleton<SettingsService>();
            services.AddSingleton<ActivityReader>();
            services.AddSingleton<DataProvider>();
            services.AddSingleton<DataAccessApi>();
        }
    }
}
