/*
 * Registers each setup configuration summary as a singleton IConfigSummary, so a consumer that
 * resolves all IConfigSummary services gets them in the order they are registered here. The
 * authentication type, install-as-service and HTTPS summaries are added only on Windows, so on
 * other platforms those entries are absent from that list.
 */
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public static class ConfigSummaryServicesBuilderExtensions
{
    public static void AddConfigSummaries(this IServiceCollection services)
    {
        // Registration order is list order, so moving a line moves its summary; the connection
        // strings summary is registered last and so comes last.
        services.AddSingleton<IConfigSummary, SetLicenseConfigSummary>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigSummary, AuthenticationTypeConfigSummary>();
        }

        services.AddSingleton<IConfigSummary, AddAdministratorConfigSummary>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigSummary, InstallAsServiceConfigSummary>();
        }

        services.AddSingleton<IConfigSummary, PortNumberConfigSummary>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigSummary, HttpsConfigSummary>();
        }

        services.AddSingleton<IConfigSummary, LanguageConfigSummary>();
        services.AddSingleton<IConfigSummary, ConnectionStringsConfigSummary>();
    }
}
