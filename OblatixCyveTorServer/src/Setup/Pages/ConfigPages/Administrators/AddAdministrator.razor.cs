/*
 * Runs a setup page that lists the existing administrators and adds new ones. On start it loads an
 * English translation and the administrator list, and it decides whether Windows authentication
 * applies. Both the form submit and the current-user button lead to AddDbAdmin. AddDbAdmin first
 * checks the active-user count against the license and may ask the browser to confirm. It then
 * passes the name to the security service for the configured authentication type, and on success
 * it clears the form and reloads the list. IsLoading, ErrorMessage and CancellationTokenSource are
 * shared by every path; after a failure a fresh token source is used for the next attempt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

[Route("/addAdmin")]
public partial class AddAdministrator : ComponentBase
{
    public Translation? Translation;

    public string? Username;

    public string? Email;

    public string? Password;

    public string? ConfirmPassword;
    
    /// <summary>
    /// Set to true by each IsFormValid call and cleared after an administrator is created, so it
    /// stays true after a failed attempt.
    /// </summary>
    public bool WasFormValidated;

    public bool IsLoading;

    public CancellationTokenSource CancellationTokenSource = default!;

    /// <summary>
    /// Starts empty and is replaced by the service result on start and after each successful
    /// creation.
    /// </summary>
    public string[] Administrators = [];
    
    public string? ErrorMessage;
    
    public bool IsWindowsAuthentication;
    
    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = default!;
    
    [Inject]
    public ILogger<AddAdministrator> Logger { get; set; } = default!;
    
    [Inject]
    public TranslationService TranslationService { get; set; } = default!;
    
    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = default!;
    
    [Inject]
    public SetupAdministrationService SetupAdministrationService { get; set; } = default!;
    
    [Inject]
    public IObserver<LoadingContextChanged> LoadingTextObserver { get; set; } = default!;
    
    [Inject]
    public IJSRuntime JsRuntime { get; set; } = null!;
    
    protected override async Task OnInitializedAsync()
    {
        // Without an initialized database provider, nothing is loaded: Translation stays null and
        // the list stays empty.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;

        await InvokeAsync(StateHasChanged);

        CancellationTokenSource = new CancellationTokenSource();

        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            await SetExistingAdministrators();
            // A missing authentication type counts as Windows, but only when the server really
            // runs on Windows. A type of "Windows" on Linux gives false.
            IsWindowsAuthentication = SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type") is null or "Windows"
                                       && OperatingSystem.IsWindows();
        }
        catch (Exception exception)
        {
            // Translation may still be null here if loading it threw, so the helper gets no
            // translation in that case.
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            // IsLoading is cleared whether loading succeeded or failed.
            await base.OnInitializedAsync();
            IsLoading = false;
        }
    }
    
    private async Task SetExistingAdministrators()
    {
        var users = await this.SetupAdministrationService.GetAdministratorsAsync(this.CancellationTokenSource.Token).ConfigureAwait(false);
        this.Administrators = users;
    }
    
    private async Task AddAdmin()
    {
        // The loading text is published before the flag is set. With no translation loaded, the
        // text is null.
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;

        await InvokeAsync(StateHasChanged);

        try
        {
            // An invalid form only marks the form as validated and leaves ErrorMessage untouched;
            // no service call is made.
            if (IsFormValid())
            {
                try
                {
                    await this.AddDbAdmin();
                }
                catch (Exception exception)
                {
                    // A failed call gets a new token source, so the next attempt starts with a
                    // fresh token.
                    CancellationTokenSource = new CancellationTokenSource();
                    ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
                    Logger.LogError(exception, exception.Message);
                }
            }
        }
        finally
        {
            IsLoading = false;

            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AddCurrentAsAdmin()
    {
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;

        await InvokeAsync(StateHasChanged);

        try
        {
            // Unlike AddAdmin, this path skips IsFormValid, so it can run with an empty Username
            // and Email.
            try
            {
                await this.AddDbAdmin();
            }
            catch (Exception exception)
            {
                CancellationTokenSource = new CancellationTokenSource();
                ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
                Logger.LogError(exception, exception.Message);
            }
        }
        finally
        {
            IsLoading = false;

            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AddDbAdmin()
    {
        // With no active license the limit is 1. One existing unarchived user then gives 1 >= 1,
        // so the prompt is shown.
        if (await IsUserCountOverLicenseLimitAsync())
        {
            // Uses the browser's confirm dialog. Choosing cancel returns before ErrorMessage is
            // cleared and before any service call.
            if (!await JsRuntime.InvokeAsync<bool>("confirm", Translation?.Mapper.GetValueOrDefault("setup.addedUserWillBeArchived")))
            {
                return;
            }
        }

        ErrorMessage = null;

        // A cancelled token would stop the add call at once, so it is replaced first.
        if (CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        var addAdministratorResult = await this.SetupDatabaseServiceProvider
            .GetRequiredService<SecurityServiceFactory>()
            .Create(this.SettingsFileUpdater.GetSnapshot().GetAuthenticationTypeOrDefault())
            .AddAdministratorAsync(this.Username ?? this.Email, Password, CancellationTokenSource.Token)
            .ConfigureAwait(false);

        switch (addAdministratorResult)
        {
            // Only success resets the fields and reloads the list; each other result keeps the
            // input so it can be corrected.
            case Security.SecurityTypes.AddAdministratorResult.Created:
                Username = null;
                Email = null;
                Password = null;
                ConfirmPassword = null;
                WasFormValidated = false;
                await SetExistingAdministrators();
                break;
            case Security.SecurityTypes.AddAdministratorResult.NotFound:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.userNotFound");
                break;
            case Security.SecurityTypes.AddAdministratorResult.InvalidUsername:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidEmail");
                break;
            case Security.SecurityTypes.AddAdministratorResult.InvalidPassword:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidPassword");
                break;
            // An unknown result throws. Both callers catch it and show it through ErrorMessage.
            default:
                throw new ArgumentOutOfRangeException(nameof(addAdministratorResult));
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;

        // With Windows authentication a username alone is enough and no password is checked. If it
        // is empty, the email/password branch still applies. For example, Email "a@b", Password
        // "x" and ConfirmPassword "y" fail because the two passwords differ.
        return (IsWindowsAuthentication && !string.IsNullOrEmpty(Username)) ||
               (!string.IsNullOrEmpty(Email) &&
                !string.IsNullOrEmpty(Password) &&
                !string.IsNullOrEmpty(ConfirmPassword) &&
                Password == ConfirmPassword);
    }
    
    public async Task<bool> IsUserCountOverLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var license = SetupDatabaseServiceProvider.GetRequiredService<ILicenseHandler>().GetActiveLicense();

        // Archived users are left out, so only active users count toward the limit.
        var users = await SetupDatabaseServiceProvider.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All with
        {
            IncludeArchived = false
        }, cancellationToken)
            .ConfigureAwait(false);

        // The check uses >=, so reaching the limit already counts as over it. With a limit of 5
        // and 5 active users, the result is true.
        return users.Length >= (license?.License.MaximumActiveUsersCount ?? 1);
    }
}
