using CyveTor.Office365Calendar;
using CyveTor.Server.Plugins.Office365Calendar.Authentication;
using CyveTor.Server.Plugins.Office365Calendar.DataAccess;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using Oblatix.CyveTor.Server.Plugins.Connections;

namespace CyveTor.Server.Plugins.Office365Calendar;

public class Office365CalendarServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // ConnectionUrls is built for the plugin root, so the URLs it produces share the
        // controller's route prefix.
        services.AddSingleton(new ConnectionUrls(Office365CalendarPlugin.PluginRoot));
        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<SettingsService>();
        // As a singleton, the token cache is shared by all requests.
        services.AddSingleton<AccessTokenCache>();
        services.AddSingleton<AuthenticationApi>();
        services.AddSingleton<AuthenticationService>();
        services.AddSingleton<AuthenticationSessionService>();
        services.AddSingleton<ServerAuthenticationService>();
        services.AddSingleton<ActivityReader>();
        services.AddSingleton<DataProvider>();
        services.AddSingleton<DataAccessApi>();
    }
}
