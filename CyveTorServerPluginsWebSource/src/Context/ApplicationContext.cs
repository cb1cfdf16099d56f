/*
 * Supplies the web source plugin's application context by passing the global application, its
 * settings, the plugin environment, the web host, the path handler and the reverse proxy unchanged
 * to ApplicationContextBase, adding no members of its own.
 */
using Oblatix.CyveTor.Server.Middleware;
using Oblatix.CyveTor.Shared.AppSettings.ApplicationSettings;
using PluginEnvironment = Oblatix.CyveTor.Server.PluginEnvironment;

namespace CyveTor.Server.Plugins.WebSource.Context;

public class ApplicationContext(
    GlobalApplication application,
    GlobalApplicationSettings globalApplicationSettings,
    PluginEnvironment pluginEnvironment,
    PluginWeb pluginWeb,
    ApplicationPathHandler applicationPathHandler,
    ApplicationReverseProxy reverseProxy)
    : ApplicationContextBase(
        application,
        globalApplicationSettings,
        pluginEnvironment,
        pluginWeb,
        applicationPathHandler,
        reverseProxy);
