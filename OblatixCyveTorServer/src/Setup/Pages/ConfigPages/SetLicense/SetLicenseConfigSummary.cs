/*
 * Builds the setup overview card for the license from the English translation and the license
 * stored in the setup database. The value reads as no license, trial or professional. The
 * description is an HTML fragment of whatever license details exist, and the action opens the
 * license page. The final argument is true when no license or a trial license is stored.
 */
using System.Text;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

public class SetLicenseConfigSummary(TranslationService translationService, ISetupDatabaseServiceProvider setupDatabaseServiceProvider) : IConfigSummary {
    readonly TranslationService _translationService = translationService;
    readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider = setupDatabaseServiceProvider;

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken) {
        var tr = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        var license = _setupDatabaseServiceProvider.GetRequiredService<LicenseRepository>().GetLicense();
        string title = tr.Mapper.GetValueOrDefault("setup.licenseTitle");
        // Any stored type other than trial is shown as professional.
        string value = license == null ? tr.Mapper.GetValueOrDefault("setup.noLicense") : license.Info.LicenseType == LicenseTypeEnum.Trial ? 
            tr.Mapper.GetValueOrDefault("administration.license.trialLicense") : tr.Mapper.GetValueOrDefault("administration.license.professionalLicense");
        string description = GetDescription(tr, license);
        Action<NavigationManager> action = nm => nm.NavigateTo(Urls.License());
        
        return new ConfigSummaryViewModel(title, value, description, action, tr.Mapper.GetValueOrDefault("setup.licenseButtonText"),
            license == null || license.Info.LicenseType == LicenseInfo.Trial.LicenseType);
    }

    /// <summary>
    /// Appends one "label: &lt;b&gt;value&lt;/b&gt;" part for each detail that is present. For
    /// example, a name "A" and a quantity of 5 give "label: &lt;b&gt;A&lt;/b&gt;&lt;br/&gt;label:
    /// &lt;b&gt;5&lt;/b&gt;". A null license yields an empty string.
    /// </summary>
    string GetDescription(Translation tr, ILicense? license) {
        StringBuilder description = new StringBuilder();
        if (license?.Info.Name != null) {
            description.Append(tr.Mapper.GetValueOrDefault("name"));
            description.Append(": ");
            description.Append("<b>");
            description.Append(license.Info.Name);
            description.Append("</b>");
            description.Append("<br/>");
        }
        if (license?.Properties.FreeUpgradeExpirationDate != null) {
            description.Append(tr.Mapper.GetValueOrDefault("administration.license.freeUpgradeExpirationDate"));
            description.Append(": ");
            description.Append("<b>");
            // The custom format prints weekday, month name, two-digit day and year, with names
            // taken from the current culture.
            description.Append(license.Properties.FreeUpgradeExpirationDate.Value.ToString("dddd, MMMM dd yyyy"));
            description.Append("</b>");
            description.Append("<br/>");
        }
        // Quantity is the last part and gets no <br/>, so without it the text ends with a break.
        if (license?.Properties.Quantity != null) {
            description.Append(tr.Mapper.GetValueOrDefault("administration.license.noOfLicenses"));
            description.Append(": ");
            description.Append("<b>");
            description.Append(license.Properties.Quantity.Value.ToString());
            description.Append("</b>");
        }
        return description.ToString();
    }
}
