/*
 * Builds the setup summary entry for HTTPS by loading the English translation and reading the
 * saved protocol setting. It shows the "yes" text only when that setting is exactly "https", and
 * supplies a callback that navigates to the HTTPS setup page.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;

public class HttpsConfigSummary : IConfigSummary
{
    readonly TranslationService _translationService;
    readonly SettingsFileUpdater _settingsFileUpdater;

    public HttpsConfigSummary(SettingsFileUpdater settingsFileUpdater, TranslationService translationService)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // Always English, like the setup page.
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        // A missing or null protocol value compares unequal to "https" and so shows "no", the same
        // way the setup page treats an unset protocol.
        return new ConfigSummaryViewModel(
            "HTTPS",
            _settingsFileUpdater.GetSnapshot().Get<string>("web.host.protocol") == "https"
                ? translation.Mapper.GetValueOrDefault("yes")
                : translation.Mapper.GetValueOrDefault("no"),
            translation.Mapper.GetValueOrDefault("setup.httpsDescription"),
            navigationManager => { navigationManager.NavigateTo(Urls.Https("")); },
            translation.Mapper.GetValueOrDefault("setup.httpsButtonText"),
            false);
    }
}
