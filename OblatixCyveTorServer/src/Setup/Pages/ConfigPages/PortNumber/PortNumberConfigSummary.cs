/*
 * Builds the setup overview card for the port. It takes the title, description and button text
 * from the English translation and the value from web.host.portNumber. When that key has no value,
 * it falls back to "8080", the same default the port page uses. Its action opens the port page.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;

public class PortNumberConfigSummary : IConfigSummary {
    readonly TranslationService _translationService;
    readonly SettingsFileUpdater _settingsFileUpdater;

    public PortNumberConfigSummary(TranslationService translationService, SettingsFileUpdater settingsFileUpdater) {
        _translationService = translationService;
        _settingsFileUpdater = settingsFileUpdater;
    }
    
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken) {
        var tr = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        return new ConfigSummaryViewModel(tr.Mapper.GetValueOrDefault("setup.portTitle"),
            _settingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber") ?? "8080",
            tr.Mapper.GetValueOrDefault("setup.portDescription"), nm => nm.NavigateTo(Urls.PortNumber()),
            tr.Mapper.GetValueOrDefault("change"), false);
    }
}
