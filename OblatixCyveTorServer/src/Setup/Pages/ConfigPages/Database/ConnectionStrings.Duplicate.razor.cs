/*
 * Reads the core and reporting connection strings and the database provider from a settings
 * snapshot so the page can show and edit them. On confirmation it passes the edited strings to the
 * database connection handler, with a callback that writes them to the settings file, then
 * navigates to the URL the handler returns. IsLoading is set around each async step so the view
 * can show progress. Exceptions are logged, and those raised on confirmation also become a
 * translated ErrorMessage.
 */
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using System.Threading;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

public partial class ConnectionStrings : ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    public ILogger<ConnectionStrings> Logger { get; set; } = null!;

    [Inject]
    public TranslationService TranslationService { get; set; } = null!;

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    [Inject]
    public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    public Translation? Translation;
    public string? Core;
    public string? Reports;
    public string? ErrorMessage;
    public bool IsLoading;
    public string? DatabaseProvider;

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        // Re-renders right away so the loading state is visible while translation and settings are
        // still being fetched.
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

            var ss = SettingsFileUpdater.GetSnapshot();
            Core = ss.Get<string>("database.connectionString");
            Reports = ss.Get<string>("reporting.database.connectionString");
            // When no provider is configured, SQLite is assumed, the same default the config
            // summary uses.
            DatabaseProvider = ss.Get<string>("database.provider") ?? "SQLite";

            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Cleared in finally so the page leaves its loading state even when loading the
            // settings fails.
            IsLoading = false;
        }
    }

    public async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // Builds a settings object carrying the edited values for the handler to use, without
            // writing the file; the file is written only in the callback below.
            var ss = SettingsFileUpdater.GetSnapshot()
                .GetDynamicSettings()
                .Update("database.connectionString", Core!)
                .Update("reporting.database.connectionString", Reports!);

            var navigationUrl = await DatabaseConnectionHandler
                .HandleExistingDatabaseAndGetNavigationUrl(
                    ss,
                    async ct =>
                    {
                        // The updater is disposed when the callback ends, so CommitAsync must run
                        // before that point.
                        using var updater = await SettingsFileUpdater
                            .GetUpdaterAsync(ct)
                            .ConfigureAwait(false);

                        updater.Update("database.connectionString", Core!);
                        updater.Update("reporting.database.connectionString", Reports!);

                        await updater.CommitAsync(ct).ConfigureAwait(false);
                    });

            // If the provider is not initialized after the handler returns, the page stays put and
            // no error message is set.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                NavigationManager.NavigateTo(navigationUrl, forceLoad: false);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // Translation is still null here if OnInitializedAsync failed before assigning it.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
