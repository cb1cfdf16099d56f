/*
 * A setup page where the user picks a database provider and whether to create a new database. On
 * load it sets IsLoading, renders once, then loads English translations. On OK it checks that a
 * provider is chosen and resets the shared DatabaseSetupState. It then stores the provider and
 * asks DatabaseConnectionHandler for the next page's URL, and navigates there. If that fails, the
 * exception is logged and shown as a translated error message.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseProviders")]
public partial class DatabaseProviders : ComponentBase
{
    [Inject]
    public ILogger<DatabaseProviders> Logger { get; set; }

    [Inject]
    public TranslationService TranslationService { get; set; }

    [Inject]
    public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; }

    [Inject]
    public NavigationManager NavigationManager { get; set; }

    [Inject]
    public DatabaseSetupState DatabaseSetupState { get; set; }

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; }

    public Translation Translation;
    public string SelectedDatabaseProvider;
    public bool IsLoading;
    public string ErrorMessage;
    /// <summary>
    /// Starts true, so a new database is assumed until a change event sends a value other than
    /// "new".
    /// </summary>
    private bool _createNewDatabase = true;
    /// <summary>
    /// Set on the first OK press, so validation feedback can appear only after an attempt.
    /// </summary>
    public bool WasFormValidated;

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;

        // Ensure shoving the logic before the waiting, to make skeleton loading progress bar appear immediately:
        await InvokeAsync(StateHasChanged);

        Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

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
            // Clearing first keeps values from an earlier run of the flow out of the new setup.
            DatabaseSetupState.Clear();
            DatabaseSetupState.DatabaseProvider = SelectedDatabaseProvider;
            string navigationUrl = await DatabaseConnectionHandler.HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(SelectedDatabaseProvider, _createNewDatabase);
            NavigationManager.NavigateTo(navigationUrl);
        }
        catch (Exception e)
        {
            Logger.LogError(e, default);
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
        }

        IsLoading = false;
    }
    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            // Any value other than "new" sets the flag to false. A null value leaves the previous
            // choice.
            _createNewDatabase = args.Value.ToString() == "new";
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Only the provider is required, because the create flag always has a value.
        return SelectedDatabaseProvider != null;
    }
}
