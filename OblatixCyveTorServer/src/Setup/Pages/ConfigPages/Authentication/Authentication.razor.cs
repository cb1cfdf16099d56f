/*
 * Lets the setup user choose between Windows and CyveTor authentication and saves the choice to
 * the settings file. On initialization the page reads web.authentication.type from a settings
 * snapshot, OnChange tracks the selected option, and OnOk writes it back through an updater and
 * returns to the index page. IsLoading is raised around both the load and the save.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;

[Route("/authentication")]
public partial class Authentication : ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; }

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public ILogger<Authentication> Logger { get; set; }

    [Inject]
    public TranslationService TranslationService { get; set; }

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; }

    public Translation? Translation;

    public bool IsWindows;

    public string AuthenticationType = "CyveTor";

    public bool IsLoading;

    protected override async Task OnInitializedAsync()
    {
        // Before the setup database is initialized the page stays empty: no translation, and the
        // CyveTor option shown checked is the AuthenticationType that OK saves.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;

        // Renders the loading state before the awaited calls below start.
        await InvokeAsync(StateHasChanged);
        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            var type = SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type");
            // A missing key counts as Windows, so both a null value and the literal Windows set
            // IsWindows; any other stored string, such as CyveTor, selects CyveTor.
            IsWindows = type == null || type == "Windows";

            AuthenticationType = IsWindows ? "Windows" : "CyveTor";
            await base.OnInitializedAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            AuthenticationType = args.Value.ToString();
        }
    }

    private async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            using var updater = await SettingsFileUpdater.GetUpdaterAsync(CancellationToken.None);
            
            // Windows is stored by removing the key rather than writing it: choosing Windows
            // passes null, and RemoveIfNull drops the entry, which the initializer reads back as
            // Windows.
            updater.Update("web.authentication.type", AuthenticationType == "Windows" ? null : AuthenticationType, UpdateOptions.RemoveIfNull);

            await updater.CommitAsync(CancellationToken.None);

            NavigationManager.NavigateTo(Urls.Index(), false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            // IsLoading is reset only on failure; on success it stays set while navigation leaves
            // the page.
            IsLoading = false;
        }
    }
}
