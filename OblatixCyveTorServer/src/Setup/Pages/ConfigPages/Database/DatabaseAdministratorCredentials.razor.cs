/*
 * A Blazor setup page that collects the database server name and administrator login, proves them
 * by opening a connection, and only then stores them in the shared DatabaseSetupState. After a
 * successful test it navigates to the database settings page. Fields start from values already
 * held in DatabaseSetupState, with provider-specific defaults. A failed test leaves the state
 * untouched and shows a translated error on the page.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database
{
    public partial class DatabaseAdministratorCredentials : ComponentBase
    {
        [Inject] public NavigationManager NavigationManager { get; set; } = null!;
        [Inject] public ILogger<DatabaseAdministratorCredentials> Logger { get; set; } = null!;
        [Inject] public TranslationService TranslationService { get; set; } = null!;
        [Inject] public DatabaseServiceProviderFactory DatabaseServiceProviderFactory { get; set; } = null!;
        [Inject] public DatabaseSetupState DatabaseSetupState { get; set; } = null!;
        [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
        public Translation Translation = null!;
        public bool WasFormValidated = false;

        public string AuthenticationType = null!;
        public string ServerName = null!;
        public string AdminPassword = null!;
        public string AdminUsername = null!;

        public bool IsLoading = false;
        public string ErrorMessage = null!;
        public CancellationTokenSource CancellationTokenSource = null!;

        /// <summary>
        /// Setting IsLoading before the first render lets the page show its loading state while the
        /// translation is fetched.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            IsLoading = true;
            await InvokeAsync(StateHasChanged);
            CancellationTokenSource = new CancellationTokenSource();
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            // AuthenticationType is set only for MsSql, so for any other provider it stays null
            // and the Windows path is never taken.
            if (DatabaseSetupState.DatabaseProvider == "MsSql")
            {
                // The choice is offered only on Windows; elsewhere the login is a database one.
                AuthenticationType = SystemInfo.Current.IsWindows() ? "Windows" : "Database";
            }
            // Saved values win over defaults: MsSql falls back to "localhost" with an empty
            // username, and any other provider falls back to "localhost:5432" and "postgres".
            ServerName = DatabaseSetupState.ServerName ?? (DatabaseSetupState.DatabaseProvider == "MsSql" ? "localhost" : "localhost:5432");
            AdminUsername = DatabaseSetupState.AdminUsername ?? (DatabaseSetupState.DatabaseProvider == "MsSql" ? "" : "postgres");
            AdminPassword = DatabaseSetupState.AdminPassword;
            IsLoading = false;
            await base.OnInitializedAsync();
        }

        protected override bool ShouldRender()
        {
            // Rendering is also allowed while IsLoading is true, on top of the base rule.
            return base.ShouldRender() || IsLoading;
        }

        private async Task OnOk()
        {
            if (!IsFormValid())
                return;
            IsLoading = true;
            ErrorMessage = string.Empty;
            await InvokeAsync(StateHasChanged);
            try
            {
                // With Windows authentication, null username and password are passed, so the
                // connection test and the saved state carry no database login.
                var adminUsername = AuthenticationType == "Windows" ? null : AdminUsername;
                var adminPassword = AuthenticationType == "Windows" ? null : AdminPassword;
                await TestConnectionAsync(DatabaseSetupState.DatabaseProvider, ServerName, adminUsername, adminPassword, CancellationTokenSource.Token);
                // The state is written only after TestConnectionAsync returns without throwing, so
                // a failed test keeps the earlier values.
                DatabaseSetupState.ServerName = ServerName;
                DatabaseSetupState.AdminUsername = adminUsername;
                DatabaseSetupState.AdminPassword = adminPassword;
                // The early return still runs the finally block, which resets IsLoading.
                NavigationManager.NavigateTo(Urls.DatabaseSettings("", true), false, false);
                return;
            }
            catch (Exception ex)
            {
                // Any exception from the test, including cancellation through
                // CancellationTokenSource, becomes a translated message shown on the page.
                ErrorMessage = ErrorMessageHelper.GetMessage(ex, Translation);
                Logger.LogError(ex, null);
            }
            finally
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private bool IsFormValid()
        {
            // WasFormValidated lets the page show field errors only after the first submit
            // attempt.
            WasFormValidated = true;
            InvokeAsync(StateHasChanged);
            // The server name is required, plus either a non-empty username and password or
            // Windows authentication on MsSql. For example, MsSql with Windows and an empty
            // username passes, while any other provider with an empty password fails.
            return !string.IsNullOrEmpty(ServerName)
                   && ((!string.IsNullOrEmpty(AdminUsername) && !string.IsNullOrEmpty(AdminPassword))
                       || (AuthenticationType == "Windows" && DatabaseSetupState.DatabaseProvider == "MsSql"));
        }

        /// <summary>
        /// Success simply means no exception was thrown. The connection and the provider-scoped
        /// service provider are both disposed as soon as the method returns.
        /// </summary>
        public async Task TestConnectionAsync(string databaseProvider, string serverName, string? username, string? password, CancellationToken cancellationToken = default)
        {
            using var databaseServiceProvider = DatabaseServiceProviderFactory.Create(databaseProvider);
            using var databaseConnection = await databaseServiceProvider.GetRequiredService<ISetupDatabaseProvider>().OpenConnectionAsync(serverName, username, password, cancellationToken).ConfigureAwait(false);
        }
    }
}
