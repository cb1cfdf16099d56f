/*
 * Builds the authentication entry of the setup summary. It loads the English translation, then
 * shows the Windows users label when the current settings snapshot reports Windows authentication
 * and the CyveTor users label otherwise. The entry's action navigates to the authentication page,
 * where the choice can be changed.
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

    public AuthenticationTypeConfigSummary(SettingsFileUpdater settingsFileUpdater,
        TranslationService translationService)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        // The settings snapshot is read on every call rather than in the constructor, so each
        // summary reflects the settings as they are at that moment.
        return new ConfigSummaryViewModel(translation.Mapper.GetValueOrDefault("setup.authTitle"),
            _settingsFileUpdater.GetSnapshot().IsWindowsAuthentication()
                ? translation.Mapper.GetValueOrDefault("setup.windowsUsers")
                : translation.Mapper.GetValueOrDefault("setup.cyveTorServerUsers"),
            translation.Mapper.GetValueOrDefault("setup.authDescription"),
            manager => manager.NavigateTo(Urls.Authentication()),
            translation.Mapper.GetValueOrDefault("change")
        );
    }
} 
