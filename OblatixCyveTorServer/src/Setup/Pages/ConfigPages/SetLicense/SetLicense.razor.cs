/*
 * Blazor setup page for choosing a trial license or a named license key. On initialization it
 * loads the English translation and, if the setup database is initialized, prefills name and key
 * from the stored license. OnOk builds the license info, passes it to ILicenseUpdater and returns
 * to the index page. Errors in either step become a translated message and a log entry.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

public partial class SetLicense : ComponentBase {
    public string Name = "";
    public string LicenseKey = "";
    [Inject]
    public NavigationManager NavigationManager { get; set; }
    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    [Inject]
    public ILogger<SetLicense> Logger { get; set; }
    [Inject]
    public TranslationService TranslationService { get; set; }
    public Translation Translation = null!;
    public bool WasFormValidated = false;
    public bool IsLoading = false;
    public string ErrorMessage = null!;
    ILicense? _license;
    public bool IsTrial = false;

    protected override async Task OnInitializedAsync() {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            if (SetupDatabaseServiceProvider.IsInitialized) {
                _license = SetupDatabaseServiceProvider.GetRequiredService<LicenseRepository>().GetLicense();
                Name = _license?.Info.Name ?? "";
                LicenseKey = _license?.Info.Key ?? "";
                // A missing stored license counts as trial, so the page starts on the trial
                // choice.
                IsTrial = _license == null || _license.Info.LicenseType == LicenseInfo.Trial.LicenseType;
            }
            await base.OnInitializedAsync();
        }
        catch (Exception e) {
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally {
            IsLoading = false;
        }
    }

    void OnChange(ChangeEventArgs a) {
        if (a.Value != null) {
            // Compares against the trial type's ToString name, so the trial option's value must
            // carry that exact name.
            IsTrial = a.Value.ToString() == LicenseInfo.Trial.LicenseType.ToString();
        }
    }
    async Task OnOk() {
        // A trial choice skips validation, so empty name and key are accepted.
        if (!IsTrial && !IsFormValid()) {
            return;
        }
        IsLoading = true;
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);
        // With no initialized database nothing is saved, and no error is shown; only the loading
        // flag is reset.
        if (SetupDatabaseServiceProvider.IsInitialized) {
            try {
                var licenseInfo = IsTrial ? LicenseInfo.Trial : LicenseInfo.License(Name, LicenseKey);
                await SetupDatabaseServiceProvider.GetRequiredService<ILicenseUpdater>().UpdateLicenseAsync(licenseInfo);
                NavigationManager.NavigateTo(Urls.Index());
            }
            catch (Exception e) {
                ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
                Logger.LogError(e, e.Message);
            }
            finally {
                IsLoading = false;
            }
        }
        else {
            IsLoading = false;
        }
    }

    bool IsFormValid() {
        // Set on every check, including failing ones, to record that a submit was attempted.
        WasFormValidated = true;
        return !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(LicenseKey);
    }
}
