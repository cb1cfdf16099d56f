/*
 * Builds the database entry of the setup configuration summary. It shows the configured provider,
 * defaulting to "SQLite", and offers a link back to the connection strings page.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database
{
    public class ConnectionStringsConfigSummary
        : IConfigSummary
    {
        private readonly TranslationService _translationService;
        private readonly SettingsFileUpdater _settingsFileUpdater;

        public ConnectionStringsConfigSummary(TranslationService translationService, SettingsFileUpdater settingsFileUpdater)
        {
            _translationService = translationService;
            _settingsFileUpdater = settingsFileUpdater;
        }

        public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
        {
            var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
            var globalAppSettings = _settingsFileUpdater.GetSnapshot();

            // Each call reads the English translation and a fresh settings snapshot, so the
            // summary reflects the current file.
            return new ConfigSummaryViewModel(
                translation.Mapper.GetValueOrDefault("setup.databaseTitle"),
                globalAppSettings.Get<string>("database.provider") ?? "SQLite",
                (globalAppSettings.Get<string>("database.provider") ?? "SQLite") != "SQLite" ? "" : translation.Mapper.GetValueOrDefault("setup.databaseDescription"),
                nm => nm.NavigateTo(Urls.ConnectionStrings()),
                translation.Mapper.GetValueOrDefault("change"),
                false);
        }
    }
}
