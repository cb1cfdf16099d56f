/*
 * Blazor setup page that asks for a database server name and admin login, checks them by opening a
 * real connection, and only then saves them. OnInitializedAsync fills the fields from
 * DatabaseSetupState, or from provider-specific defaults when the state holds nothing. The user
 * edits the fields through onchange binders that BuildRenderTree and RenderChildContent wire up by
 * hand. SettingsLayout calls OnOk, which validates with IsFormValid and tests the connection with
 * TestConnectionAsync. Only when that test succeeds does OnOk write the values back into
 * DatabaseSetupState and move on to the database settings page.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseAdminCredentials")]
public class DatabaseAdministratorCredentials : ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; }
    [Inject]
    public ILogger<DatabaseAdministratorCredentials> Logger { get; set; }
    [Inject]
    public TranslationService TranslationService { get; set; }
    [Inject]
    public DatabaseServiceProviderFactory DatabaseServiceProviderFactory { get; set; }
    [Inject]
    public DatabaseSetupState DatabaseSetupState { get; set; }
    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    public Translation Translation;
    /// <summary>
    /// Turns true on the first OK press and stays true, so red borders for empty fields appear only
    /// after a submit attempt.
    /// </summary>
    public bool WasFormValidated;
    /// <summary>
    /// Holds "Windows" or "Database" for MsSql, and stays null for any other provider, which makes
    /// the username and password required.
    /// </summary>
    public string AuthenticationType;

    public string ServerName;
    public string AdminPassword;
    public string AdminUsername;
    public bool IsLoading;

    public string ErrorMessage;
    /// <summary>
    /// Created in OnInitializedAsync; its token is passed to every connection test that OnOk
    /// starts.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource;

    protected override async Task OnInitializedAsync()
    {
        // Sets the loading flag and re-renders before the translation is awaited, so the layout
        // can show its busy state first.
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        CancellationTokenSource = new CancellationTokenSource();
        // Always loads the "en" translation and cannot be cancelled; until it arrives, Translate
        // returns null for every key.
        Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

        // MsSql starts on Windows authentication, which matches the option marked selected in the
        // authentication dropdown. The dropdown is shown only on Windows; elsewhere the login is a
        // database one.
        if (DatabaseSetupState.DatabaseProvider == "MsSql")
        {
            AuthenticationType = SystemInfo.Current.IsWindows() ? "Windows" : "Database";

        }

        // Values already in DatabaseSetupState win over defaults. MsSql defaults to "localhost",
        // and any other provider gets "localhost:5432" with user "postgres".
        ServerName = DatabaseSetupState.ServerName
            ?? (DatabaseSetupState.DatabaseProvider == "MsSql" ? "localhost" : "localhost:5432");
        
        AdminUsername = DatabaseSetupState.AdminUsername
            ?? (DatabaseSetupState.DatabaseProvider == "MsSql" ? "" : "postgres");

        // The password has no default, so it stays null unless DatabaseSetupState already holds
        // one.
        AdminPassword = DatabaseSetupState.AdminPassword;
        IsLoading = false;

        await base.OnInitializedAsync();
    }

    protected override bool ShouldRender()
    {
        // Forces a render whenever IsLoading is true, whatever the base class decides.
        return base.ShouldRender() || IsLoading;
    }

    private async Task OnOk()
    {
        // Nothing is sent when validation fails; IsFormValid has already flagged the fields for
        // red borders.
        if (!IsFormValid())
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        // Re-renders before the awaited test so the loading state and the cleared error show while
        // the connection is being tried.
        await InvokeAsync(StateHasChanged);

        try
        {
            // With Windows authentication the typed username and password are dropped, so null
            // credentials go both to the test and to DatabaseSetupState.
            string? adminUsername = AuthenticationType == "Windows" ? null : AdminUsername;
            string? adminPassword = AuthenticationType == "Windows" ? null : AdminPassword;
            
            await TestConnectionAsync(DatabaseSetupState.DatabaseProvider, ServerName, adminUsername, adminPassword, CancellationTokenSource.Token);

            // DatabaseSetupState is written only after TestConnectionAsync returns without
            // throwing, so a failed test leaves the earlier values untouched.
            DatabaseSetupState.ServerName = ServerName;
            DatabaseSetupState.AdminUsername = adminUsername;
            DatabaseSetupState.AdminPassword = adminPassword;
            NavigationManager.NavigateTo(Urls.DatabaseSettings("", true));
        }
        catch (Exception e)
        {
            // Any exception, including a cancellation, becomes a translated message shown under
            // the form, and the user stays on the page.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, null);
        }
        finally
        {
            // Runs on both success and failure so the form is usable again after an error.
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        InvokeAsync(StateHasChanged);
        // && binds tighter than ||, so a non-empty server name is needed, plus either both
        // credentials or MsSql with Windows authentication. Example: MsSql, "Windows", server
        // "localhost", empty username gives true; PostgreSQL with an empty password gives false.
        return !string.IsNullOrEmpty(ServerName)
               && (!string.IsNullOrEmpty(AdminUsername) && !string.IsNullOrEmpty(AdminPassword) || (AuthenticationType == "Windows" && DatabaseSetupState.DatabaseProvider == "MsSql"));
    }

    /// <summary>
    /// Builds a service provider for the given provider name, resolves its ISetupDatabaseProvider
    /// and opens a connection. Success means only that no exception was thrown. The using
    /// declarations dispose the connection first, then the service provider. Errors reach the
    /// caller, which in OnOk is the catch block.
    /// </summary>
    public async Task TestConnectionAsync(string databaseProvider, string serverName, string? username, string? password, CancellationToken cancellationToken = default)
    {
        using IDisposableServiceProvider databaseServiceProvider = DatabaseServiceProviderFactory.Create(databaseProvider);
        using ISetupDatabaseConnection _ = await databaseServiceProvider.GetRequiredService<ISetupDatabaseProvider>()
            .OpenConnectionAsync(serverName, username, password, cancellationToken)
            .ConfigureAwait(false);
    }

    private string? Translate(string key)
    {
        // The null-conditional gives null while Translation is unset, and GetValueOrDefault gives
        // null for a missing key, so labels render empty rather than throwing.
        return Translation?.Mapper.GetValueOrDefault(key);
    }

    private void NavigateToIndex()
    {
        NavigationManager.NavigateTo(Urls.Index());
    }

    /// <summary>
    /// Sequence numbers are fixed literals so the diff algorithm can match frames between renders.
    /// RenderChildContent uses 9 through 97, which is why the footer fragment jumps to 98.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translate("setup.databaseAdminCredentialsTitle"));
        builder.AddComponentParameter(2, "OnOk", new Func<Task>(OnOk));
        builder.AddComponentParameter(3, "ShowOkCancelButtons", false);
        builder.AddComponentParameter(4, "BackUrl", Urls.DatabaseProviders(""));
        builder.AddComponentParameter(5, "OffsetAdditionalButtons", false);
        builder.AddComponentParameter(6, "IsLoading", IsLoading);
        // Lets SettingsLayout write IsLoading back into this component.
        builder.AddComponentParameter(7, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => { IsLoading = value; }));
        builder.AddAttribute(8, "ChildContent", new RenderFragment(RenderChildContent));
        builder.AddAttribute(98, "AdditionalFooterButtons", new RenderFragment(RenderFooterButtons));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each input uses onchange rather than oninput, so fields update when the user commits a
    /// value, not on every keystroke.
    /// </summary>
    private void RenderChildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "col-3 text-end");
        builder.AddAttribute(13, "for", "serverName");
        builder.AddContent(14, Translate("setup.serverName"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "text");
        builder.AddAttribute(18, "class", "form-control settings-input col-5");
        builder.AddAttribute(19, "id", "serverName");
        builder.AddAttribute(20, "placeholder", "e.g. 127.0.0.1:5432");
        builder.AddAttribute(21, "style", string.IsNullOrEmpty(ServerName) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(ServerName));
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => { ServerName = value; }, ServerName));
        // Marks "value" as the attribute that the onchange binder keeps updated, so the renderer
        // treats the browser's current value as already in sync.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n        ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "alert info-alert");
        builder.AddAttribute(27, "role", "alert");
        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "m-0");
        builder.AddContent(30, Translate("setup.dbAdminCredentialsDescription"));
        builder.CloseElement();
        builder.CloseElement();

        // The authentication choice is rendered only for MsSql on Windows, matching the "Windows"
        // default that OnInitializedAsync sets there.
        if (SystemInfo.Current.IsWindows() && DatabaseSetupState.DatabaseProvider == "MsSql")
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "row align-items-center ps-2 mb-3");
            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "col-3 text-end");
            builder.AddAttribute(35, "for", "authType");
            builder.AddContent(36, Translate("setup.authType"));
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n                ");
            builder.OpenElement(38, "select");
            builder.AddAttribute(39, "class", "setup-select settings-select");
            builder.AddAttribute(40, "id", "authType");
            builder.AddAttribute(41, "style", string.IsNullOrEmpty(AuthenticationType) && WasFormValidated ? "border-color: red;" : "");
            builder.AddAttribute(42, "value", BindConverter.FormatValue(AuthenticationType));
            builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => { AuthenticationType = value; }, AuthenticationType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", "Windows");
            // Only marks the initial option in the markup; the bound value attribute above decides
            // the real selection.
            builder.AddAttribute(46, "selected", "selected");
            builder.AddContent(47, Translate("setup.windowsAuth"));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                    ");
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", "Database");
            builder.AddContent(51, Translate("setup.dbAuth"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Disables both credential inputs for MsSql with Windows authentication, where OnOk
        // discards them anyway.
        bool credentialsDisabled = DatabaseSetupState.DatabaseProvider == "MsSql" && AuthenticationType == "Windows";

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(54, "label");
        builder.AddAttribute(55, "class", "col-3 text-end");
        builder.AddAttribute(56, "for", "adminName");
        builder.AddContent(57, Translate("setup.adminUsername"));
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n            ");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "type", "text");
        builder.AddAttribute(61, "class", "form-control settings-input");
        builder.AddAttribute(62, "id", "adminName");
        builder.AddAttribute(63, "autocomplete", "new-password");
        builder.AddAttribute(64, "disabled", credentialsDisabled);
        // The red border is skipped under Windows authentication, since IsFormValid does not
        // require a username there.
        builder.AddAttribute(65, "style", AuthenticationType != "Windows" && string.IsNullOrEmpty(AdminUsername) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(66, "value", BindConverter.FormatValue(AdminUsername));
        builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, value => { AdminUsername = value; }, AdminUsername));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n        ");

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(71, "label");
        builder.AddAttribute(72, "class", "col-3 text-end");
        builder.AddAttribute(73, "for", "adminPassword");
        builder.AddContent(74, Translate("setup.adminPassword"));
        builder.CloseElement();
        builder.AddMarkupContent(75, "\r\n            ");
        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "type", "password");
        builder.AddAttribute(78, "class", "form-control settings-input password-input");
        builder.AddAttribute(79, "id", "adminPassword");
        builder.AddAttribute(80, "autocomplete", "new-password");
        builder.AddAttribute(81, "disabled", credentialsDisabled);
        builder.AddAttribute(82, "style", AuthenticationType != "Windows" && string.IsNullOrEmpty(AdminPassword) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(83, "value", BindConverter.FormatValue(AdminPassword));
        builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, value => { AdminPassword = value; }, AdminPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n            <br>\r\n            ");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "d-flex justify-content-start mt-2 offset-3 ps-0");
        // Raw markup whose click calls a page JavaScript function named showPassword; it is not a
        // Blazor event, so component state does not change.
        builder.AddMarkupContent(88, "<input class=\"me-2\" type=\"checkbox\" onclick=\"showPassword()\" id=\"showPass\">\r\n                ");
        builder.OpenElement(89, "label");
        builder.AddAttribute(90, "for", "showPass");
        builder.AddContent(91, Translate("showPassword"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\r\n        ");

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "d-flex flex-column");
        builder.OpenElement(95, "p");
        builder.AddAttribute(96, "class", "text-danger");
        // Empty after init and while a test runs; filled by the catch block in OnOk.
        builder.AddContent(97, ErrorMessage);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFooterButtons(RenderTreeBuilder builder)
    {
        // The Cancel button appears only once SetupDatabaseServiceProvider reports it is
        // initialized; otherwise the footer gets no extra button and the layout's BackUrl is the
        // way back.
        if (SetupDatabaseServiceProvider.IsInitialized)
        {
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "btn btn-reports me-2");
            builder.AddAttribute(101, "onclick", new Action(NavigateToIndex));
            builder.AddContent(102, Translate("cancel"));
            builder.CloseElement();
        }
    }
}
