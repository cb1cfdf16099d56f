/*
 * Provides a routed setup page for choosing the display language, and the summary entry that links
 * to it. On initialization the page loads English translations, reads the stored language when the
 * setup database is initialized, and lists all languages. The render tree wraps a select list in
 * SettingsLayout. Changing the select only updates _language. The OK button writes _language
 * through a settings updater and then navigates to the index page. LanguageConfigSummary reads the
 * same stored setting to show the current language's long name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;

[Route("/language")]
public class Language : ComponentBase
{
    /// <summary>
    /// Added to each element this component renders, so that styles scoped to this component match
    /// them.
    /// </summary>
    private const string ScopeAttribute = "b-3f3agjey62";

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public ILogger<Language> Logger { get; set; } = null!;
    [Inject] public LanguagesEnumerator LanguagesEnumerator { get; set; } = null!;
    [Inject] public TranslationService TranslationService { get; set; } = null!;

    public Translation? Translation;
    public LanguageModel[] Languages = [];
    /// <summary>
    /// While true, BuildContent renders nothing inside the layout. Only the layout and its loading
    /// state show.
    /// </summary>
    public bool IsLoading = false;    

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;

        // Rendering here makes the loading state appear before the awaits below, which may take
        // time.
        await InvokeAsync(StateHasChanged);

        try
        {            
            // Translations are always fetched for "en", whatever language is selected.
            Translation =
                await TranslationService.GetTranslationWithoutInvoice("en", default);

            // When the setup database is not initialized, _language keeps its default "en".
            if (SetupDatabaseServiceProvider.IsInitialized)
                _language =
                    SetupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>()
                        .GetSnapshot()
                        .GetDisplayLanguage();

            Languages = LanguagesEnumerator.GetAllLanguages();

            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            // Errors are only logged. The page still renders with whatever was loaded, and if
            // Languages was not reached the select has no options.
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private string GetSelectedLanguageHtml(LanguageModel languageModel)
    {
        // Builds raw option markup and marks only the entry matching _language as selected. For
        // example, with _language "fr" and a model ("fr", "French") it yields <option value="fr"
        // selected>French</option>.
        return $"<option value=\"{languageModel.ShortName}\"{(languageModel.ShortName == _language ? " selected" : "")}>{languageModel.LongName}</option>";
    }

    private void SetLanguage(ChangeEventArgs args)
    {
        if (args.Value is not null)
        {
            // A null value is ignored, so _language keeps its previous choice.
            _language = args.Value.ToString() ?? string.Empty;
        }
    }

    public async Task OnOK()
    {
        IsLoading = true;

        await InvokeAsync(StateHasChanged);

        try
        {
            // Without an initialized database the choice is not saved; the page only navigates
            // away.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                using var updater =
                    await SetupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>()
                        .GetUpdaterAsync()
                        .ConfigureAwait(false);
                // The updater is disposed at the end of this block, after the commit.
                updater.SetDisplayLanguage(_language);
                await updater.CommitAsync().ConfigureAwait(false);
            }

            NavigationManager.NavigateTo(Urls.Index()!);
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // IsLoading is reset only on failure, so the form reappears. On success, navigation
            // leaves the page.
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "ShowOkCancelButtons", true);
        // OnOK is passed to the layout, which invokes it when the user confirms.
        builder.AddComponentParameter(2, "OnOk", new Func<Task>(OnOK));
        builder.AddComponentParameter(3, "AllowOnEnter", false);
        builder.AddComponentParameter(4, "Title", Translation?.Mapper.GetValueOrDefault("setup.languageTitle"));
        builder.AddComponentParameter(5, "IsLoading", IsLoading);
        // Lets the layout write IsLoading back into this component.
        builder.AddComponentParameter(6, "IsLoadingChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => { IsLoading = value; }));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        if (!IsLoading)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, ScopeAttribute);
            builder.AddContent(10, Translation?.Mapper.GetValueOrDefault("setup.chooseLanguageDescription"));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n        ");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "language-box d-flex");
            builder.AddAttribute(14, ScopeAttribute);
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "m-0 me-1");
            builder.AddAttribute(17, ScopeAttribute);
            builder.AddContent(18, Translation?.Mapper.GetValueOrDefault("setup.chooseLanguage"));
            builder.AddContent(19, ":");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n            ");
            builder.OpenElement(21, "select");
            builder.AddAttribute(22, "class", "setup-select ps-1 form-control");
            builder.AddAttribute(23, "style", "width: auto;");
            builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetLanguage));
            builder.AddAttribute(25, ScopeAttribute);
            foreach (var languageModel in Languages)
            {
                // Every option shares sequence number 26 because all of them are emitted from one
                // loop site.
                builder.AddContent(26, new MarkupString(GetSelectedLanguageHtml(languageModel)));
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Current selection. It starts as "en" and is replaced by the stored setting or by the user's
    /// choice.
    /// </summary>
    private string _language = "en";
}

/// <summary>
/// Summary entry showing the stored display language and linking to the language page.
/// </summary>
public class LanguageConfigSummary(
    TranslationService translationService,
    LanguagesEnumerator languagesEnumerator,
    ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
    : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.languageTitle"),
            languagesEnumerator.GetAllLanguages()
                .SingleOrDefault(language =>
                    language.ShortName ==
                    setupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>().GetSnapshot()
                        .GetDisplayLanguage())?
                .LongName,
            translation.Mapper.GetValueOrDefault("setup.languageDescription"),
            navigationManager => navigationManager.NavigateTo(Urls.Language("")),
            translation.Mapper.GetValueOrDefault("change")
        );
    }
}
