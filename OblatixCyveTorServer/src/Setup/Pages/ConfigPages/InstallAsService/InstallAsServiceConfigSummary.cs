/*
 * Builds the setup summary entry for running the server as a Windows service. It checks whether a
 * service named "CyveTor Server" is registered and loads English translation strings. It returns a
 * view model whose value text, button text and action all depend on that one check. The action
 * installs when the service is absent and uninstalls when it is present.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;

[SupportedOSPlatform("windows")]
public class InstallAsServiceConfigSummary(
    TranslationService translationService) : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // The lookup runs once, when the view model is built, and the action closure captures the
        // result. If the service state changes later, a click still runs the action chosen here
        // until the view model is rebuilt.
        var service = ServiceController.GetServices().FirstOrDefault(controller => controller.ServiceName == "CyveTor Server");

        var translation = await translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.installedAsServiceTitle"),
            service is null ? translation.Mapper.GetValueOrDefault("no") : translation.Mapper.GetValueOrDefault("yes"),
            translation.Mapper.GetValueOrDefault("setup.installedAsServiceDescription"),
            _ =>
            {
                if (service is null)
                    Install();
                else
                    Uninstall();
            },
            service is null ? translation.Mapper.GetValueOrDefault("setup.installAsServiceButtonText") : translation.Mapper.GetValueOrDefault("setup.uninstallAsServiceButtonText"),
            service is null
        );
    }

    private static void Install()
    {
        // The helper reports failure by returning false. That becomes a UserDisplayException
        // carrying a translation key, not the raw message.
        if (!WindowsServiceHelper.Install())
            throw new UserDisplayException("setup.errorInstallingService");
    }

    private static void Uninstall()
    {
        if (!WindowsServiceHelper.Uninstall())
            throw new UserDisplayException("setup.errorUninstallingService");
    }
}
