/*
 * Backs a setup page where the user picks a database provider and chooses whether to create a new
 * database or use an existing one. On load it fetches the English translation while IsLoading is
 * set. On confirmation it checks that a provider was picked, resets the shared DatabaseSetupState,
 * records the provider, and asks DatabaseConnectionHandler for the URL to navigate to next.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

public partial class DatabaseProviders : ComponentBase
{
    public Translation? Translation;
    public string? SelectedDatabaseProvider;
    public bool IsLoading;
    public bool WasFormValidated;
    /// <summary>
    /// Stays true, meaning a new database, until OnChange receives a non-null value.
    /// </summary>
    private bool _createNewDatabase = true;

    [Inject]
    public NavigationManager NavigationManager { get; set; }

    [Inject]
    public ILogger<DatabaseProviders> Logger { get; set; }

    [Inject]
    public TranslationService TranslationService { get; set; }

    [Inject]
    public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; }

    [Inject]
    public DatabaseSetupState DatabaseSetupState { get; set; }

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; }

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        // Re-renders before the awaited fetch so the loading state is shown while the translation
        // loads.
        await InvokeAsync(StateHasChanged);
        Translation = await TranslationService.GetTranslationWithoutInvoice("en");
        IsLoading = false;

        await base.OnInitializedAsync();
    }

    private async Task OnOk()
    {
        if (!IsFormValid())
        {
            return;
        }

        IsLoading = true;

        try
        {
            // Clearing first keeps values from an earlier setup attempt out of the state that
            // later steps read.
            DatabaseSetupState.Clear();
            DatabaseSetupState.DatabaseProvider = SelectedDatabaseProvider;
            var navigationUrl = await DatabaseConnectionHandler.HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(SelectedDatabaseProvider, _createNewDatabase);
            NavigationManager.NavigateTo(navigationUrl);
        }
        catch (Exception e)
        {
            // A failure is logged and navigation does not happen, so the page stays; IsLoading is
            // reset below.
            Logger.LogError(e, null);
        }

        IsLoading = false;
    }

    private void OnChange(ChangeEventArgs e)
    {
        if (e.Value != null)
        {
            // Only the exact string "new" selects a new database; any other value sets false.
            _createNewDatabase = e.Value.ToString() == "new";
        }
    }

    private bool IsFormValid()
    {
        // Set on every check, including a failing one, so the flag records that validation has
        // run.
        WasFormValidated = true;
        return SelectedDatabaseProvider != null;
    }
}
