/*
 * Runs the Blazor setup page where the operator enters the server, the two database names and the
 * application login, then creates new databases or connects to existing ones. Initialization takes
 * the provider and server from the shared DatabaseSetupState, loads English texts and fills
 * default values. Pressing OK validates the form and passes the values to
 * DatabaseConnectionHandler, which returns the URL to navigate to next. The markup is written by
 * hand in BuildRenderTree inside a SettingsLayout, which shares IsLoading and the
 * CancellationTokenSource through two-way callbacks. A small static helper builds a generic
 * key/value connection string.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseSettings")]
public class DatabaseSettings : ComponentBase
{
    /// <summary>
    /// Null until OnInitializedAsync loads it. Every text lookup uses ?., so the page can render
    /// with empty labels before then or after a failed load.
    /// </summary>
    public Translation? Translation;

    /// <summary>
    /// Stays false until the first OK press, so no field is outlined in red before the user
    /// submits.
    /// </summary>
    public bool WasFormValidated = false;
    public bool IsLoading = false;
    public string? ErrorMessage;
    public CancellationTokenSource? CancellationTokenSource;

    /// <summary>
    /// Read from the query string, e.g. /databaseSettings?newDb=true. It selects the create path in
    /// OnOk, disables the server input and changes the Back URL and the hint text.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery(Name = "newDb")]
    public bool NewDatabase { get; set; }

    /// <summary>
    /// Set only to "MsSql" or "PostgreSql" by the switch in OnInitializedAsync. Any other provider
    /// never reaches this field.
    /// </summary>
    private string? _databaseProvider;

    public string? ServerName { get; set; } = null;

    public string CoreDbName = "";
    public string ReportsDbName = "";
    public string Password = "";
    public string Username = "";

    [Inject]
    public required NavigationManager NavigationManager { get; set; }
    [Inject]
    public required ILogger<DatabaseSettings> Logger { get; set; }
    [Inject]
    public required TranslationService TranslationService { get; set; }
    [Inject]
    public required DatabaseConnectionHandler? DatabaseConnectionHandler { get; set; }
    [Inject]
    public DatabaseSetupState DatabaseSetupState { get; set; } = null!;
    [Inject]
    public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        // Forces a render now so the layout shows its loading state while the translation is
        // fetched.
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

            // Only the two listed providers are accepted. Any other value, including null, throws,
            // and the catch below sends the user back to the provider choice.
            switch (DatabaseSetupState.DatabaseProvider)
            {
                case "MsSql":
                case "PostgreSql":
                    _databaseProvider = DatabaseSetupState.DatabaseProvider;
                    break;
                default:
                    throw new InvalidOperationException("Database provider not supported: " + DatabaseSetupState.DatabaseProvider);
            }

            // A server already in DatabaseSetupState wins. Otherwise the default depends on the
            // provider: MsSql gets "localhost", and PostgreSql, the only other case that gets this
            // far, gets "localhost:5432" with its port.
            ServerName = DatabaseSetupState.ServerName ?? (
                DatabaseSetupState.DatabaseProvider == "MsSql" 
            ? "localhost" 
                : "localhost:5432");

            // Created here and reused by OnOk. If an exception stops initialization before this
            // line, it stays null.
            CancellationTokenSource = new CancellationTokenSource();

            CoreDbName = DatabaseTypeFullName.CyveTorCore;
            ReportsDbName = DatabaseTypeFullName.CyveTorReports;
            Username = "cyvetoruser";
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // The unsupported-provider case is recognised by matching its message text. Changing
            // the text thrown above would stop this redirect, and other errors are shown on the page.
            if (e.Message.Contains("Database provider not supported"))
            {
                NavigationManager.NavigateTo(Urls.DatabaseProviders());
            }
            else
            {
                ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            }
        }
        finally
        {
            IsLoading = false;
            await base.OnInitializedAsync();
        }
    }

    protected override bool ShouldRender()
    {
        // Rendering is also allowed while IsLoading is true, so the loading state is drawn even
        // when the base class would skip the render.
        return base.ShouldRender() || IsLoading;
    }

    public async Task OnOk()
    {
        // On failure IsFormValid has already set WasFormValidated, and possibly ErrorMessage, so
        // the red outlines or the duplicate-name message show on the next render.
        if (!IsFormValid())
            return;

        IsLoading = true;
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);

        try
        {
            // The layout can cancel this source through its CancellationTokenSource parameter. A
            // cancelled token would make the next call stop at once, so a fresh source is made for
            // the retry.
            if (CancellationTokenSource!.IsCancellationRequested)
            {
                CancellationTokenSource = new CancellationTokenSource();
            }

            // Arguments go in the order provider, server, user, password, core name, reports name.
            // The form values were checked for emptiness in IsFormValid.
            var setupDatabaseConnectionInfo = new DatabaseSetupConnectionInfo(_databaseProvider!, ServerName!, Username!, Password!, CoreDbName!, ReportsDbName!);

            string navigationUrl;
            if (NewDatabase)
            {
                // Creating databases also needs the administrator credentials collected on an
                // earlier step and held in DatabaseSetupState. The Back link set in BuildRenderTree
                // returns to that step for this reason.
                navigationUrl = await DatabaseConnectionHandler!.HandleCreateDatabaseAndGetNavigationUrl(setupDatabaseConnectionInfo, DatabaseSetupState.AdminUsername!, DatabaseSetupState.AdminPassword!, CancellationTokenSource.Token);
            }
            else
            {
                // The existing-database path uses only the credentials typed on this page.
                navigationUrl = await DatabaseConnectionHandler!.HandleExistingDatabaseAndGetNavigationUrl(setupDatabaseConnectionInfo, this.CancellationTokenSource.Token);
            }

			// Both handlers return the next URL instead of navigating themselves, so navigation
			// happens only when no exception was thrown.
			NavigationManager.NavigateTo(navigationUrl);
        }
        catch (Exception e)
		{
			// ErrorMessage is cleared at the start of OnOk before each attempt, so only the latest
			// failure is shown.
			ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
			Logger.LogError(e, e.Message);
		}
        finally
        {
            // Runs on success and on failure, so the loading state always ends and the error
            // message or cleared form is redrawn.
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Equal, non-empty names are rejected in the branch below. In every other case all five
        // fields must be non-empty. For example, "Core" and "Reports" with all fields filled
        // returns true, "Core" and "Core" returns false with a message, and an empty reports name
        // returns false here.
        if (string.IsNullOrEmpty(CoreDbName) || string.IsNullOrEmpty(ReportsDbName) || CoreDbName != ReportsDbName)
        {
            return string.IsNullOrEmpty(ServerName) == false && string.IsNullOrEmpty(CoreDbName) == false && string.IsNullOrEmpty(ReportsDbName) == false && string.IsNullOrEmpty(Username) == false && string.IsNullOrEmpty(Password) == false;
        }

        // Stays null when translations did not load, so the rejection then shows no text.
        ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.namesOfDbCanNotBeIdentical");
        return false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals as Blazor's diffing expects. Parameters use 1–11,
        // the body 12–111, the footer fragment attribute 112 and its button 113–116.
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.databaseSettingsTitle"));
        builder.AddComponentParameter(2, "ShowOkCancelButtons", false);
        builder.AddComponentParameter(3, "ShowFinishButton", true);
        // The layout's OK or Finish button calls back into OnOk, which does the validation and the
        // save.
        builder.AddComponentParameter(4, "OnOk", new Func<Task>(OnOk));
        // The create path returns to the administrator-credentials step whose values OnOk reads.
        // The existing-database path returns to the provider choice.
        builder.AddComponentParameter(5, "BackUrl", NewDatabase ? Urls.DatabaseAdministratorCredentials() : Urls.DatabaseProviders());
        builder.AddComponentParameter(6, "OffsetAdditionalButtons", false);
        builder.AddComponentParameter(7, "IsLoading", IsLoading);
        // Lets the layout change IsLoading, for example when it cancels, giving two-way binding
        // with the IsLoading value passed above.
        builder.AddComponentParameter(8, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddComponentParameter(9, "CancellationTokenSource", CancellationTokenSource);
        // Lets the layout replace the source. OnOk then uses whichever instance this field holds.
        builder.AddComponentParameter(10, "CancellationTokenSourceChanged", EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
        builder.AddAttribute(11, "ChildContent", new RenderFragment(BuildChildContent));
        builder.AddAttribute(112, "AdditionalFooterButtons", new RenderFragment(BuildAdditionalFooterButtons));
        builder.CloseComponent();
    }

    private void BuildChildContent(RenderTreeBuilder builder)
    {
        const string rowClass = "row align-items-center ps-2 mb-3";
        const string labelClass = "col-3 text-end";
        const string inputClass = "form-control settings-input col-5";
        const string invalidStyle = "border-color: red;";

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", rowClass);
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", labelClass);
        builder.AddAttribute(16, "for", "serverName");
        builder.AddContent(17, Translation?.Mapper.GetValueOrDefault("setup.serverName"));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            ");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "type", "text");
        builder.AddAttribute(21, "class", inputClass);
        builder.AddAttribute(22, "id", "serverName");
        // For new databases the server comes from the earlier setup steps and cannot be edited
        // here. The red outline below can still apply if it is empty.
        builder.AddAttribute(23, "disabled", NewDatabase);
        builder.AddAttribute(24, "style", string.IsNullOrEmpty(ServerName) && WasFormValidated ? invalidStyle : "");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(ServerName));
        // Writes back on the change event, when the field loses focus, not on each keystroke.
        // SetUpdatesAttributeName tells the renderer this binder updates "value", so the browser's
        // text is not overwritten by a stale render.
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => ServerName = value, ServerName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n        ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", rowClass);
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", labelClass);
        builder.AddAttribute(32, "for", "coreName");
        builder.AddContent(33, Translation?.Mapper.GetValueOrDefault("setup.coreDbName"));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n            ");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "text");
        builder.AddAttribute(37, "class", inputClass);
        builder.AddAttribute(38, "id", "coreName");
        builder.AddAttribute(39, "style", string.IsNullOrEmpty(CoreDbName) && WasFormValidated ? invalidStyle : "");
        builder.AddAttribute(40, "value", BindConverter.FormatValue(CoreDbName));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => CoreDbName = value, CoreDbName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n        ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", rowClass);
        builder.OpenElement(45, "label");
        builder.AddAttribute(46, "class", labelClass);
        builder.AddAttribute(47, "for", "reportsName");
        builder.AddContent(48, Translation?.Mapper.GetValueOrDefault("setup.reportsDbName"));
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n            ");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "text");
        builder.AddAttribute(52, "class", inputClass);
        builder.AddAttribute(53, "id", "reportsName");
        builder.AddAttribute(54, "style", string.IsNullOrEmpty(ReportsDbName) && WasFormValidated ? invalidStyle : "");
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
        // The hint differs because a new database needs a login that will be created, while an
        // existing one needs a login that already exists.
        builder.AddContent(63, Translation?.Mapper.GetValueOrDefault(NewDatabase ? "setup.provideUserOfNotCreatedDb" : "setup.provideUserOfCreatedDb"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n        ");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", rowClass);
        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", labelClass);
        builder.AddAttribute(69, "for", "username");
        builder.AddContent(70, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n            ");
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "type", "text");
        builder.AddAttribute(74, "class", inputClass);
        builder.AddAttribute(75, "id", "username");
        builder.AddAttribute(76, "style", string.IsNullOrEmpty(Username) && WasFormValidated ? invalidStyle : "");
        builder.AddAttribute(77, "value", BindConverter.FormatValue(Username));
        builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, value => Username = value, Username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n        ");

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", rowClass);
        builder.OpenElement(82, "label");
        builder.AddAttribute(83, "class", labelClass);
        builder.AddAttribute(84, "for", "password");
        builder.AddContent(85, Translation?.Mapper.GetValueOrDefault("password"));
        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n            ");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "type", "password");
        builder.AddAttribute(89, "class", "form-control settings-input password-input col-5");
        builder.AddAttribute(90, "id", "password");
        // The password is kept in plain component state and re-rendered into the value attribute
        // on each render.
        builder.AddAttribute(91, "style", string.IsNullOrEmpty(Password) && WasFormValidated ? invalidStyle : "");
        builder.AddAttribute(92, "value", BindConverter.FormatValue(Password));
        builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n            <br>\r\n            ");
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "d-flex justify-content-start mt-2 offset-3 ps-0");
        // Static markup with a plain HTML onclick, so it calls the JavaScript function
        // showPassword() in the browser and does not raise a Blazor event.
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
        // MarkupString makes the translated text render as raw HTML and not as escaped text.
        builder.AddContent(107, new MarkupString(Translation?.Mapper.GetValueOrDefault("setup.databasesDescription") ?? ""));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\r\n        ");

        builder.OpenElement(109, "p");
        builder.AddAttribute(110, "class", "text-danger");
        // Cleared to an empty string when each OK attempt starts, so the paragraph shows nothing
        // until a new error occurs.
        builder.AddContent(111, ErrorMessage);
        builder.CloseElement();
    }

    private void BuildAdditionalFooterButtons(RenderTreeBuilder builder)
    {
        // The Cancel button appears only when SetupDatabaseServiceProvider reports it is
        // initialized. Otherwise the fragment renders nothing.
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        builder.OpenElement(113, "button");
        builder.AddAttribute(114, "class", "btn btn-reports me-2");
        // Leaves setup for the index page without saving anything entered on this page.
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create(this, () => NavigationManager.NavigateTo(Urls.Index())));
        builder.AddContent(116, Translation?.Mapper.GetValueOrDefault("cancel"));
        builder.CloseElement();
    }
}


public static class PostgreSetupHelper
{
    /// <summary>
    /// Builds the string through DbConnectionStringBuilder, which joins key=value pairs with
    /// semicolons and quotes values that contain characters such as ';' or '='. A password holding
    /// a semicolon therefore cannot split into an extra key.
    /// </summary>
    public static string BuildConnectionString(
        string host,
        int port,
        string databaseName,
        string username,
        string password)
    {
        // The collection initializer calls Add for each pair. The port is stored as the int given,
        // e.g. 5432.
        var builder = new DbConnectionStringBuilder
        {
            { "Server", host },
            { "Port", port },
            { "Database", databaseName },
            { "User Id", username },
            { "Password", password }
        };
        return builder.ConnectionString;
    }
}
