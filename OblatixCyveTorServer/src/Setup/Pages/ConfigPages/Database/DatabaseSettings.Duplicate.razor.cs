/*
 * Setup page where the user enters the server, the two database names and the credentials for the
 * database provider picked earlier in setup. On start it reads the provider and server from the
 * shared DatabaseSetupState and fills in default values. It then renders its form inside
 * SettingsLayout, which calls OnOk when the user confirms. OnOk validates the form, builds a
 * DatabaseSetupConnectionInfo and passes it to DatabaseConnectionHandler, either to create new
 * databases or to use existing ones, depending on the newDb query flag. It then navigates to the
 * URL the handler returns. IsLoading and CancellationTokenSource are shared with the layout
 * through two-way parameters, so either side can change them.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Data.SqlClient;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseSettings")]
public class DatabaseSettings : ComponentBase
{
    /// <summary>
    /// Bound from the query string: "/databaseSettings?newDb=true" sets this to true, which picks
    /// the create path in OnOk, disables the server input, and changes the back URL and the user
    /// hint text.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery(Name = "newDb")]
    public bool NewDatabase { get; set; }

    [Inject]
    public NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    public ILogger<DatabaseSettings> Logger { get; set; } = default!;

    [Inject]
    public TranslationService TranslationService { get; set; } = default!;

    [Inject]
    public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = default!;

    [Inject]
    public DatabaseSetupState DatabaseSetupState { get; set; } = default!;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = default!;
    
    /// <summary>
    /// Comes from DatabaseSetupState when that holds a value; otherwise a per-provider default is
    /// set in OnInitializedAsync.
    /// </summary>
    public string ServerName { get; set; } = null!;

    public Translation Translation = null!;

    /// <summary>
    /// Stays false until the first OnOk, so empty fields are not outlined in red when the page is
    /// first shown.
    /// </summary>
    public bool WasFormValidated = false;

    public bool IsLoading = false;

    /// <summary>
    /// Shown in red under the form; set either by the identical-name check or by a failed OnOk.
    /// </summary>
    public string ErrorMessage = null!;

    /// <summary>
    /// The layout may replace this through CancellationTokenSourceChanged, and OnOk swaps it out
    /// once it has been cancelled.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource = null!;

    public string CoreDbName = "";
    public string ReportsDbName = "";
    public string Password = "";
    public string Username = "";

    /// <summary>
    /// Assigned only when the provider in the shared state is MsSql or PostgreSql.
    /// </summary>
    private string _databaseProvider = null!;

    protected override async Task OnInitializedAsync()
    {
        // Loading is shown before the translation is awaited; ShouldRender lets this render
        // through while IsLoading is true.
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // The English translation is always loaded; every lookup elsewhere uses ?. because
            // Translation stays null if this call throws.
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

            // Example: MsSql with no stored server gives "localhost", and PostgreSql with no
            // stored server gives "localhost:5432"; a stored server name wins in both cases.
            switch (DatabaseSetupState.DatabaseProvider)
            {
                case "MsSql":
                case "PostgreSql":
                    _databaseProvider = DatabaseSetupState.DatabaseProvider;
                    ServerName = DatabaseSetupState.ServerName
                                 ??
                                 (DatabaseSetupState.DatabaseProvider == "MsSql"
                                     ? "localhost"
                                     : "localhost:5432");
                    break;
                default:
                    // The catch below matches this message text to send the user back to provider
                    // selection.
                    throw new InvalidOperationException("Database provider not supported: " + DatabaseSetupState.DatabaseProvider);
            }

            CancellationTokenSource = new CancellationTokenSource();
            CoreDbName = DatabaseTypeFullName.CyveTorCore;
            ReportsDbName = DatabaseTypeFullName.CyveTorReports;
            Username = "cyvetoruser";
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);

            // Only the unsupported-provider case redirects; any other exception is logged and the
            // page stays where it is.
            if (e.Message.Contains("Database provider not supported"))
            {
                NavigationManager.NavigateTo(Urls.DatabaseProviders());
            }
            
        }
        finally
        {
            IsLoading = false;
            await base.OnInitializedAsync();
        }
    }

    
    /// <summary>
    /// Forces a render while loading, in addition to whatever the base class allows.
    /// </summary>
    protected override bool ShouldRender()
    {
        return base.ShouldRender() || IsLoading;
    }

    public async Task OnOk()
    {
        if (!IsFormValid())
        {
            return;
        }
        
        IsLoading = true;
        
        // Clears the message from any earlier attempt before the new one starts.
        ErrorMessage = string.Empty;
        
        await InvokeAsync(StateHasChanged);

        try
        {
            // A source cancelled during an earlier attempt, for example through the layout, would
            // cancel the new calls at once, so a fresh one is created.
            if(CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource = new CancellationTokenSource();
            }
            
            var connectionInfo = new DatabaseSetupConnectionInfo(_databaseProvider, ServerName, Username, Password, CoreDbName, ReportsDbName);

            // The create path also passes the administrator credentials that earlier setup steps
            // stored in DatabaseSetupState; both paths return the URL to go to next.
            var returnUrl = NewDatabase
                ? await DatabaseConnectionHandler.HandleCreateDatabaseAndGetNavigationUrl(connectionInfo, DatabaseSetupState.AdminUsername, DatabaseSetupState.AdminPassword, CancellationTokenSource.Token)
                : await DatabaseConnectionHandler.HandleExistingDatabaseAndGetNavigationUrl(connectionInfo, CancellationTokenSource.Token);

            NavigationManager.NavigateTo(returnUrl);
        }
        catch (Exception e)
        {
            // The exception becomes a translated message; the page stays open and the finally
            // block clears loading and re-renders.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Marks the form as validated, which turns on the red borders for empty fields. Then it
    /// requires every field to be filled and the two database names to differ. Example: Core "A"
    /// and Reports "A" skips the branch, sets the identical-name message and returns false. Core
    /// "A" and Reports "" enters the branch and returns false with only the red border. Core "A"
    /// and Reports "B" with all other fields filled returns true.
    /// </summary>
    private bool IsFormValid()
    {
        WasFormValidated = true;

        if (string.IsNullOrEmpty(CoreDbName) || string.IsNullOrEmpty(ReportsDbName) || CoreDbName != ReportsDbName)
        {
            return !string.IsNullOrEmpty(ServerName) &&
                   !string.IsNullOrEmpty(CoreDbName) &&
                   !string.IsNullOrEmpty(ReportsDbName) &&
                   !string.IsNullOrEmpty(Username) &&
                   !string.IsNullOrEmpty(Password);
        }

        ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.namesOfDbCanNotBeIdentical");

        return false;
    }

    /// <summary>
    /// Builds the render tree by hand. Sequence numbers must stay unique and fixed across renders
    /// for diffing to work. The footer fragment starts at 112 because BuildContent uses 12 to 111
    /// and BuildFooterButtons uses 113 to 116.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.databaseSettingsTitle"));
        builder.AddComponentParameter(2, "ShowOkCancelButtons", false);
        builder.AddComponentParameter(3, "ShowFinishButton", true);
        builder.AddComponentParameter(4, "OnOk", new Func<Task>(OnOk));
        // A new database returns to the administrator credentials step; an existing one returns to
        // provider selection.
        builder.AddComponentParameter(5, "BackUrl", NewDatabase ? Urls.DatabaseAdministratorCredentials() : Urls.DatabaseProviders());
        builder.AddComponentParameter(6, "OffsetAdditionalButtons", false);
        builder.AddComponentParameter(7, "IsLoading", IsLoading);
        // Two-way binding, so the layout can set IsLoading and swap the cancellation source.
        builder.AddComponentParameter(8, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddComponentParameter(9, "CancellationTokenSource", CancellationTokenSource);
        builder.AddComponentParameter(10, "CancellationTokenSourceChanged", EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)BuildContent);
        builder.AddAttribute(112, "AdditionalFooterButtons", (RenderFragment)BuildFooterButtons);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each input uses an onchange binder, so its field updates when the value is committed rather
    /// than on every keystroke. SetUpdatesAttributeName keeps the "value" attribute in sync with
    /// what the browser holds.
    /// </summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "col-3 text-end");
        builder.AddAttribute(16, "for", "serverName");
        builder.AddContent(17, Translation?.Mapper.GetValueOrDefault("setup.serverName"));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            ");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "type", "text");
        builder.AddAttribute(21, "class", "form-control settings-input col-5");
        builder.AddAttribute(22, "id", "serverName");
        // The server input is disabled when NewDatabase is true, so the server kept from earlier
        // setup is used.
        builder.AddAttribute(23, "disabled", NewDatabase);
        builder.AddAttribute(24, "style", string.IsNullOrEmpty(ServerName) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(ServerName));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => ServerName = value, ServerName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n        ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "col-3 text-end");
        builder.AddAttribute(32, "for", "coreName");
        builder.AddContent(33, Translation?.Mapper.GetValueOrDefault("setup.coreDbName"));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n            ");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "text");
        builder.AddAttribute(37, "class", "form-control settings-input col-5");
        builder.AddAttribute(38, "id", "coreName");
        builder.AddAttribute(39, "style", string.IsNullOrEmpty(CoreDbName) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(40, "value", BindConverter.FormatValue(CoreDbName));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => CoreDbName = value, CoreDbName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n        ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(45, "label");
        builder.AddAttribute(46, "class", "col-3 text-end");
        builder.AddAttribute(47, "for", "reportsName");
        builder.AddContent(48, Translation?.Mapper.GetValueOrDefault("setup.reportsDbName"));
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n            ");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "text");
        builder.AddAttribute(52, "class", "form-control settings-input col-5");
        builder.AddAttribute(53, "id", "reportsName");
        builder.AddAttribute(54, "style", string.IsNullOrEmpty(ReportsDbName) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(55, "value", BindConverter.FormatValue(ReportsDbName));
        builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, value => ReportsDbName = value, ReportsDbName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\r\n        ");

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "alert info-alert");
        builder.AddAttribute(60, "role", "alert");
        builder.OpenElement(61, "p");
        builder.AddAttribute(62, "class", "m-0");
        builder.AddContent(63, Translation?.Mapper.GetValueOrDefault(NewDatabase ? "setup.provideUserOfNotCreatedDb" : "setup.provideUserOfCreatedDb"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n        ");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", "col-3 text-end");
        builder.AddAttribute(69, "for", "username");
        builder.AddContent(70, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n            ");
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "type", "text");
        builder.AddAttribute(74, "class", "form-control settings-input col-5");
        builder.AddAttribute(75, "id", "username");
        builder.AddAttribute(76, "style", string.IsNullOrEmpty(Username) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(77, "value", BindConverter.FormatValue(Username));
        builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, value => Username = value, Username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n        ");

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(82, "label");
        builder.AddAttribute(83, "class", "col-3 text-end");
        builder.AddAttribute(84, "for", "password");
        builder.AddContent(85, Translation?.Mapper.GetValueOrDefault("password"));
        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n            ");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "type", "password");
        builder.AddAttribute(89, "class", "form-control settings-input password-input col-5");
        builder.AddAttribute(90, "id", "password");
        builder.AddAttribute(91, "style", string.IsNullOrEmpty(Password) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(92, "value", BindConverter.FormatValue(Password));
        builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n            <br>\r\n            ");
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "d-flex justify-content-start mt-2 offset-3 ps-0");
        // Literal markup, so Blazor does not track this checkbox; its click calls a client-side
        // showPassword() function.
        builder.AddMarkupContent(97, "<input class=\"me-2\" type=\"checkbox\" onclick=\"showPassword()\" id=\"showPass\">\r\n                ");
        builder.OpenElement(98, "label");
        builder.AddAttribute(99, "for", "showPass");
        builder.AddContent(100, Translation?.Mapper.GetValueOrDefault("showPassword"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(101, "\r\n        ");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "alert info-alert");
        builder.AddAttribute(104, "role", "alert");
        builder.OpenElement(105, "p");
        builder.AddAttribute(106, "class", "m-0");
        // MarkupString renders the translated text as raw HTML; ?? "" avoids a null cast when no
        // translation is loaded.
        builder.AddContent(107, (MarkupString)(Translation?.Mapper.GetValueOrDefault("setup.databasesDescription") ?? ""));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\r\n        ");

        builder.OpenElement(109, "p");
        builder.AddAttribute(110, "class", "text-danger");
        // Empty or null renders an empty paragraph.
        builder.AddContent(111, ErrorMessage);
        builder.CloseElement();
    }

    private void BuildFooterButtons(RenderTreeBuilder builder)
    {
        // The cancel button, which goes to the index page, is shown only once the setup database
        // service provider is initialized.
        if (SetupDatabaseServiceProvider.IsInitialized)
        {
            builder.OpenElement(113, "button");
            builder.AddAttribute(114, "class", "btn btn-reports me-2");
            builder.AddAttribute(115, "onclick", new Action(() => NavigationManager.NavigateTo(Urls.Index())));
            builder.AddContent(116, Translation?.Mapper.GetValueOrDefault("cancel"));
            builder.CloseElement();
        }
    }
}
