/*
 * Serves the admin screen that reads and saves the global screenshot settings. Each action first
 * requires the caller's token to allow EditScreenshotsSettings. Reading returns the enabled flag,
 * keep-days and directory, but only the enabled flag when the authentication type is
 * OpenIdConnect. Saving does nothing under that type; otherwise it opens a global-scope updater,
 * writes either a full screenshot settings record or just the enabled flag, and commits before the
 * updater is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // The snapshot is read before the authorization check but is only used once that check has
        // passed.
        var appSettings = _globalAppSettings.GetSnapshot(null, false);
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
        
        var screenshotsSettings = appSettings.GetScreenshotsSettings();
        
        if (appSettings.AuthenticationType() != "OpenIdConnect")
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir
            };

        // Under OpenIdConnect the response leaves Dir and KeepDays null, so the client sees only
        // whether screenshots are on.
        return new ScreenshotsSettingsViewModel
        {
            Enabled = screenshotsSettings.Enabled
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(Boolean screenshotsEnabled, String path, Boolean isPathDefault, Int32? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Under OpenIdConnect neither branch runs, so the request completes without error and
        // stores nothing.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);            
                // Enabling writes a whole record: a default path is stored as a null dir, pathSet
                // is always true here, and a null daysLimitValue becomes a null keepDays.
                globalAppSettingsUpdater.SetScreenshotsSettings(new ScreenshotsSettings(
                    enabled: true,
                    dir: isPathDefault ? null : path,
                    fullHierarchy: null,
                    keepDays: daysLimitValue,
                    pathSet: true));
                // The commit runs inside the using scope, before the updater is disposed, and uses
                // CancellationToken.None rather than a request token.
                await globalAppSettingsUpdater.CommitAsync(CancellationToken.None);
            }
            else
            {
                using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // Disabling sends only the flag, so path and days values from the request are not
                // passed on.
                globalAppSettingsUpdater.SetScreenshotsEnabled(screenshotsEnabled);
                await globalAppSettingsUpdater.CommitAsync(CancellationToken.None);
            }
        }
    }
}

public class ScreenshotsSettingsViewModel
{
    public Boolean Enabled { get; set; }
    public String Dir { get; set; }
    public Int32? KeepDays { get; set; }
}
