/*
 * Supplies the database entry for the setup configuration summary. It shows a translated title,
 * the configured provider as the value (SQLite when unset), an explanatory description only for
 * SQLite, and a change button whose action navigates to the connection strings page. Nothing is
 * marked required.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

public class ConnectionStringsConfigSummary : IConfigSummary
{
    private readonly TranslationService _translationService;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public ConnectionStringsConfigSummary(
        TranslationService translationService,
        SettingsFileUpdater settingsFileUpdater)
    {
        _translationService = translationService;
        _settingsFileUpdater = settingsFileUpdater;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(
        CancellationToken cancellationToken)
    {
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        var s = _settingsFileUpdater.GetSnapshot();
        var provider = s.Get<string>("database.provider") ?? "SQLite";

        return new ConfigSummaryViewModel(
            Title: translation.Mapper.GetValueOrDefault("setup.databaseTitle")!,
            Value: provider,
            Description: provider != "SQLite"
                ? ""
                : translation.Mapper.GetValueOrDefault("setup.databaseDescription")!,
            Action: m => m.NavigateTo(Urls.ConnectionStrings()),
            ButtonText: translation.Mapper.GetValueOrDefault("change")!,
            IsRequired: false);
    }
}
