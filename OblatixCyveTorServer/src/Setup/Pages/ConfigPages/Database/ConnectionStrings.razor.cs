/*
 * A setup page, served at /connectionStrings, that shows the configured database provider and lets
 * the user edit the core and reporting connection strings. On initialization it loads the English
 * translation and reads the current strings and provider from a settings snapshot. It renders
 * everything inside SettingsLayout by building the render tree by hand. OnOk passes the edited
 * values to DatabaseConnectionHandler together with a callback that writes both strings to the
 * settings file, then navigates onward if the setup database is initialized. Any failure is
 * logged, and OnOk also turns it into a translated ErrorMessage; IsLoading brackets both
 * operations so the layout can show progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database
{
    [Route("/connectionStrings")]
    public class ConnectionStrings : ComponentBase
    {
        [Inject] public required NavigationManager NavigationManager { get; set; }
        [Inject] public required ILogger<ConnectionStrings> Logger { get; set; }
        [Inject] public required TranslationService TranslationService { get; set; }
        [Inject] public required SettingsFileUpdater SettingsFileUpdater { get; set; }
        [Inject] public required DatabaseConnectionHandler DatabaseConnectionHandler { get; set; }
        [Inject] public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

        /// <summary>
        /// Translation stays null until initialization succeeds, which is why every render call
        /// reads it with ?. and so works before the translation loads.
        /// </summary>
        public Translation Translation;
        public string? Core;
        public string? Reports;
        public string? ErrorMessage;
        public bool IsLoading;
        public string? DatabaseProvider;

        protected override async Task OnInitializedAsync()
        {
            // The flag is raised before the forced render so that the first render already shows
            // the loading state while the awaits below run.
            IsLoading = true;
            // Workaround to re-render StateHasChanged being overwritten at the end
            await InvokeAsync(StateHasChanged);

            try
            {
                Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
                var globalAppSettings = SettingsFileUpdater.GetSnapshot();
                Core = globalAppSettings.Get<string>("database.connectionString");
                Reports = globalAppSettings.Get<string>("reporting.database.connectionString");
                // A missing provider falls back to "SQLite", and BuildBody compares against that
                // exact string to hide the inputs, so an unset provider shows no connection string
                // fields.
                DatabaseProvider = globalAppSettings.Get<string>("database.provider") ?? "SQLite";
                await base.OnInitializedAsync();
            }
            catch (Exception ex)
            {
                // Initialization failures are only logged; fields assigned after the failing step
                // stay null and the page renders with empty text.
                Logger.LogError(ex, ex.Message);
            }
            finally
            {
                // IsLoading is cleared on every path; the framework renders again once
                // OnInitializedAsync returns.
                IsLoading = false;
            }
        }

        public async Task OnOk()
        {
            IsLoading = true;
            // Workaround to re-render StateHasChanged being overwritten at the end
            await InvokeAsync(StateHasChanged);

            try
            {
                var globalAppSettings = SettingsFileUpdater.GetSnapshot();
                // The in-memory settings get the current input values so the handler works with
                // the candidate strings, while writing to the file happens in the callback passed
                // below.
                var dynamicSettings = globalAppSettings.GetDynamicSettings();

                dynamicSettings = dynamicSettings
                                .Update("database.connectionString", Core)
                                .Update("reporting.database.connectionString", Reports);

                var navUrl = await DatabaseConnectionHandler
                                    .HandleExistingDatabaseAndGetNavigationUrl(
                                        dynamicSettings,
                                        async ct =>
                                        {
                                            // Both keys are updated on one updater and committed
                                            // together, and the using disposes the updater after
                                            // the commit.
                                            using var updater = await SettingsFileUpdater.GetUpdaterAsync(ct).ConfigureAwait(false);
                                            updater.Update("database.connectionString", Core);
                                            updater.Update("reporting.database.connectionString", Reports);
                                            await updater.CommitAsync(ct).ConfigureAwait(false);
                                        },
                                        CancellationToken.None);

                // If the setup database is not initialized, the page stays put and just leaves the
                // loading state.
                if(SetupDatabaseServiceProvider.IsInitialized)
                    NavigationManager.NavigateTo(navUrl);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                // The message appears in the red paragraph at the end of BuildBody.
                ErrorMessage = ErrorMessageHelper.GetMessage(ex, Translation);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The sequence numbers are fixed constants per call site so the renderer can diff
        /// successive renders correctly.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SettingsLayout>(0);
            builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.databaseTitle"));
            builder.AddComponentParameter(2, "OnOk", new Func<Task>(OnOk));
            // OK/Cancel appear only once the settings snapshot already names a database provider;
            // a fresh snapshot is read on each render.
            builder.AddComponentParameter(3, "ShowOkCancelButtons", SettingsFileUpdater.GetSnapshot().GetDatabaseProvider() != null);
            builder.AddComponentParameter(4, "ShowNextButton", false);
            builder.AddComponentParameter(5, "OffsetAdditionalButtons", true);
            // The Back button stays hidden until the setup database is initialized.
            builder.AddComponentParameter(6, "HideBackButton", !SetupDatabaseServiceProvider.IsInitialized);
            builder.AddComponentParameter(7, "IsLoading", IsLoading);
            // This callback lets the layout set IsLoading itself, completing a two-way binding.
            builder.AddComponentParameter(8, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildBody);
            builder.AddAttribute(10, "AdditionalFooterButtons", (RenderFragment)BuildFooterButtons);
            builder.CloseComponent();
        }

        /// <summary>
        /// This uses sequence numbers 20–33, separate from those in BuildRenderTree and
        /// BuildFooterButtons.
        /// </summary>
        private void BuildBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "p");
            builder.AddContent(21, Translation?.Mapper.GetValueOrDefault("setup.dbProvider"));
            builder.AddContent(22, " ");
            builder.OpenElement(23, "b");
            builder.AddContent(24, DatabaseProvider);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "<br>");

            // For SQLite both inputs are hidden, but OnOk still writes Core and Reports with the
            // values loaded at startup.
            if (DatabaseProvider != "SQLite")
            {
                BuildConnectionStringInput(builder, 26, "coreCS", "setup.coreDb", Core, value => Core = value);
                builder.AddMarkupContent(27, "<br><br><br>");
                BuildConnectionStringInput(builder, 28, "reportsCS", "setup.reportsDb", Reports, value => Reports = value);
            }

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "d-flex flex-column");
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "text-danger");
            builder.AddContent(33, ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildConnectionStringInput(RenderTreeBuilder builder, int sequence, string id, string databaseKey, string? value, Action<string?> setValue)
        {
            // The region gives each call its own sequence space, so the two calls can reuse the
            // numbers 0–12 inside it without colliding.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", id);
            builder.AddContent(2, Translation?.Mapper.GetValueOrDefault("setup.connectionString"));
            builder.AddContent(3, " (");
            builder.AddContent(4, Translation?.Mapper.GetValueOrDefault(databaseKey));
            builder.AddContent(5, ")");
            builder.CloseElement();
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "type", "text");
            builder.AddAttribute(8, "id", id);
            builder.AddAttribute(9, "class", "form-control connection-string-input settings-input");
            builder.AddAttribute(10, "autocomplete", "off");
            builder.AddAttribute(11, "value", BindConverter.FormatValue(value));
            // The binder calls setValue on every keystroke, so Core or Reports always holds what
            // is typed.
            builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, setValue, value));
            // This tells the renderer that the oninput event updates the value attribute, so it
            // doesn't overwrite what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void BuildFooterButtons(RenderTreeBuilder builder)
        {
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "class", "btn btn-reports me-2");
            // Sends the user back to the provider selection page to pick another database.
            builder.AddAttribute(42, "onclick", (Action)(() => NavigationManager.NavigateTo(Urls.DatabaseProviders())));
            builder.AddContent(43, Translation?.Mapper.GetValueOrDefault("setup.useDifferentDb"));
            builder.CloseElement();
        }
    }
}
