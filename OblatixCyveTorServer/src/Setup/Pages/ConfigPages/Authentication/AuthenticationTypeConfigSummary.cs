/*
 * Builds the authentication row of the setup configuration summary from the English translation
 * and the current settings snapshot. Each call fetches the translation again and reads the
 * snapshot at that moment, so the row reflects the last committed choice.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;

public class AuthenticationTypeConfigSummary : IConfigSummary
{
    private readonly SettingsFileUpdater _settingsFileUpdater;
    private readonly TranslationService _translationService;

    public AuthenticationTypeConfigSummary(SettingsFileUpdater settingsFileUpdater, TranslationService translationService)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        // The value line shows the Windows users label when the snapshot reports Windows
        // authentication and the CyveTor server users label otherwise. The action navigates to the
        // authentication page.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.authTitle"), 
            _settingsFileUpdater.GetSnapshot().IsWindowsAuthentication() ? translation.Mapper.GetValueOrDefault("setup.windowsUsers") : translation.Mapper.GetValueOrDefault("setup.cyveTorServerUsers"),
            translation.Mapper.GetValueOrDefault("setup.authDescription"),
            nm => nm.NavigateTo(Urls.Authentication()),
            translation.Mapper.GetValueOrDefault("change"),
            false);
    }
}
