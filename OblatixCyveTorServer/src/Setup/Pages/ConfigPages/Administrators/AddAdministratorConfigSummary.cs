using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

/// <summary>
/// The administrators by name; required while there is none.
/// </summary>
public class AddAdministratorConfigSummary(TranslationService translationService, SetupAdministrationService setupAdministrationService) : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // The setup pages always read the English texts.
        var translation = await translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        var administrators = await setupAdministrationService.GetAdministratorsAsync(cancellationToken);
        // The names are joined with ", ". The last argument marks the card as required, which is
        // true only while there is no administrator.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.addAdminTitle"),
            string.Join(", ", administrators),
            translation.Mapper.GetValueOrDefault("setup.addAdminDescription"),
            nm => nm.NavigateTo(Urls.AddAdmin()),
            translation.Mapper.GetValueOrDefault("change"),
            administrators.Length == 0);
    }
}
