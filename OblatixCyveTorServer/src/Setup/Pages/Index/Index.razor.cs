/*
 * Admin-only root setup page that shows one summary per injected config-summary service and lets
 * the user leave setup. Initialization does nothing unless the setup database provider is
 * initialized; otherwise it subscribes to loading-context notifications, loads the English
 * translation, then builds the summary view models one after another in injection order. IsLoading
 * and LoadingText change during this work, and each change is followed by a re-render through
 * InvokeAsync. The subscription stays open until Dispose.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System.Reactive.Linq;

namespace Oblatix.CyveTor.Server.Setup.Pages.Index;

[Authorize(Roles = "Admin")]
[PublicAPI]
[Route("/")]
public partial class Index : ComponentBase, IDisposable
{
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    [Inject] public NavigationManager NavigationManager { get; set; }
    [Inject] public TranslationService TranslationService { get; set; }
    [Inject] public ILogger<Index> Logger { get; set; }
    [Inject] public IConfigSummary[] ConfigSummaries { get; set; }
    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; }
    [Inject] public IObservable<LoadingContextChanged> LogObservable { get; set; }
    [Inject] public IJSRuntime JsRuntime { get; set; }

    public Translation Translation;
    public ConfigSummaryViewModel[] ConfigSummaryViewModel = [];

    public bool IsLoading;
    public string? LoadingText;
    private IDisposable? _subscription;

    protected override async Task OnInitializedAsync()
    {
        // If setup isn't initialized, this return leaves Translation unset, IsLoading false and
        // ConfigSummaryViewModel empty.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        // Renders before the awaited work so the loading state shows while it runs.
        await InvokeAsync(StateHasChanged);
        try
        {
            // Subscribing first lets progress texts sent while translation and summaries load
            // update LoadingText.
            _subscription = LogObservable.Subscribe(OnLoadingContextChanged);

            Translation = await TranslationService.GetTranslationWithoutInvoice("en");

            var summaries = new List<ConfigSummaryViewModel>();
            // Awaiting each service in turn keeps the array in injection order; if any call
            // throws, the assignment below is skipped and the previous array stays.
            foreach (var configSummaryService in ConfigSummaries)
            {
                summaries.Add(await configSummaryService.GetViewModelAsync());
            }

            ConfigSummaryViewModel = summaries.ToArray();
        }
        catch (Exception e)
        {
            // The error is only logged, and the page still renders with whatever finished loading.
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Running in finally clears IsLoading and re-renders even after a failure.
            await base.OnInitializedAsync();
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task ExecuteActionAsync(Action<NavigationManager> action)
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);


        try
        {
            await Task.Run(() => action(NavigationManager));

            var summaries = new List<ConfigSummaryViewModel>();
            foreach (var configSummaryService in ConfigSummaries)
            {
                summaries.Add(await configSummaryService.GetViewModelAsync());
            }

            ConfigSummaryViewModel = summaries.ToArray();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // The error URL carries the exception's message, resolved with the current
            // Translation, plus Urls.Index().
            NavigationManager.NavigateTo(Urls.Error(ErrorMessageHelper.GetMessage(e, Translation), Urls.Index()));
        }

        IsLoading = false;
    }

    public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
    {
        LoadingText = loadingContextChanged.LoadingText;
        // InvokeAsync marshals the re-render onto the component's dispatcher; its task isn't
        // awaited.
        InvokeAsync(StateHasChanged);
    }

    public async Task OnExit()
    {
        // With two required summaries titled A and B, the prompt is the "not all fields" text,
        // then A and B, then the "are you sure" text, one per line; a null Translation leaves
        // those texts empty.
        if (ConfigSummaryViewModel.Any(summary => summary.IsRequired))
        {
            var text = string.Join("\n", ConfigSummaryViewModel.Where(summary => summary.IsRequired).Select(summary => summary.Title));
            var message =
                $"{Translation?.Mapper.GetValueOrDefault("setup.notAllFieldsConfigured")}\n{text}\n{Translation?.Mapper.GetValueOrDefault("setup.areYouSureYouWantToExit")}";
            // Browser confirm returns false on cancel, which keeps the user on this page.
            var confirmed = await JsRuntime.InvokeAsync<bool>("confirm", message);
            if (confirmed)
            {
                NavigationManager.NavigateTo(Urls.Exit());
            }
        }
        else
        {
            NavigationManager.NavigateTo(Urls.Exit());
        }
    }

    /// <summary>
    /// The subscription is null when initialization returned early.
    /// </summary>
    public void Dispose() => _subscription?.Dispose();
}
