using System.DirectoryServices.AccountManagement;
using System.Text;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.UserSettings.Dto;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

[Route("ui-api/setup-obsolete")]
public class SetupObsoleteController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public SetupObsoleteController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    [Authorize]
    [HttpGet("")]
    public object Get(CancellationToken cancellationToken)
    {
        // Only callers allowed to create a setup may read the stored deployment file.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
        if (deploymentFile is null)
        {
            // No stored setup yet yields an empty response.
            return null!;
        }

        // The argument differs from the other calls, which pass false before reading plain
        // passwords; the value returned here goes back to the browser.
        deploymentFile.ResetEncodedPasswords(true);
        return JsonDeploymentFile.CreateCyveTorSettingsFromJson(deploymentFile);
    }

    [Authorize]
    [HttpGet("checkUser")]
    public bool CheckUser(string clientUsername, string? clientPassword, bool updateClientPassword)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return false;
            }

            var domainNamePart = clientUsername.Split('\\');
            if (domainNamePart.Length != 2)
            {
                return false;
            }

            if (!updateClientPassword)
            {
                // Without updateClientPassword the check uses the password already stored for the
                // server login instead of the one sent in the request.
                var snapshot = _globalAppSettings.GetSnapshot();
                var deploymentFile = snapshot.GetDeploymentFile();
                deploymentFile?.ResetEncodedPasswords(false);
                // The snapshot is released at once because only the decoded password is needed.
                snapshot.Release();
                clientPassword = deploymentFile?.Server?.Password;
            }

            // The domain part picks the domain context; a failure to reach it lands in the catch
            // and is reported as invalid credentials.
            using var principalContext = new PrincipalContext(ContextType.Domain, domainNamePart[0]);
            return principalContext.ValidateCredentials(domainNamePart[1], clientPassword);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return false;
        }
    }


    [Authorize]
    [HttpPost("")]
    public async Task<object> Post(string licenseType, string licenseName, string licenseKey, string serverUrl,
        bool publishTagTimeline, bool publishTagTimelineLegacy, bool publishComputerUsageTimeline, bool publishApplicationsTimeline,
        bool publishDocumentsTimeline, bool publishScreenshots, string loadTagsFromServerOption,
        string publishInterval, bool hideIcon, string? password, bool allowUserSettingsEdit, bool allowUserOffTheRecord,
        string dataFolderOption, string dataFolder, bool checkForNewVersion,
        int awayWhenInactiveFor, bool showAwayView, bool enableScreenshots, bool trackPrivateBrowsing,
        bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo,
        string applicationTracking, string? applicationsList, string webSiteTracking, string? webSitesList,
        string? logOnAs, string? clientUsername, string? clientPassword, bool updateClientPassword,
        bool updatePassword)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var settings = new CyveTorSettings();
        var deploymentFile = new JsonDeploymentFile();

        if (dataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(dataFolder))
            {
                deploymentFile.Paths = new PathsSettings
                {
                    DataDir = dataFolder,
                };
            }
        }

        if (hideIcon)
        {
            deploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;
        }

        // A password of only spaces counts as none and adds no database section.
        if (!string.IsNullOrEmpty(password?.Trim()))
        {
            deploymentFile.Database = new DatabaseSettings
            {
                Password = password.Trim(),
            };
        }

        deploymentFile.General.AllowEdit = allowUserSettingsEdit;

        ParseJsonTrackingSchedule(deploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);

        deploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
        // The away notification is shown only when the tray icon is also shown.
        deploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;
        deploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;

        if (licenseType == "license")
        {
            if (!string.IsNullOrEmpty(licenseKey?.Trim()))
            {
                if (!string.IsNullOrEmpty(licenseName?.Trim()))
                {
                    // Name and key are joined by a newline, e.g. "Name\nKEY"; if either is blank
                    // after trimming, no license is written.
                    deploymentFile.Licensing.License = licenseName.Trim() + "\n" + licenseKey.Trim();
                }
            }
        }
        else
        {
            if (licenseType == "trial")
            {
                deploymentFile.Licensing.License = "trial";
            }
        }

        settings.Upgrade = new CyveTorSettingsUpgrade
        {
            Check = checkForNewVersion,
        };
        deploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

        ParseJsonTrackingLists(deploymentFile, applicationTracking, applicationsList, webSiteTracking, webSitesList);
        deploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;
        deploymentFile.Screenshots.EnableScreenshots = enableScreenshots;

        // Publishing settings, including timelines, interval and login, are written only when a
        // server URL is given.
        if (!string.IsNullOrEmpty(serverUrl?.Trim()))
        {
            var server = new SettingsServer
            {
                Url = serverUrl.Trim(),
            };
            var timelines = new List<SettingsServerTimelineDto>();

            if (publishTagTimeline)
            {
                timelines.Add(new SettingsServerTimelineDto
                {
                    Home = publishTagTimelineLegacy ? null : "server",
                    SchemaName = "CyveTor/Tags",
                });
            }

            if (publishComputerUsageTimeline)
            {
                timelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "CyveTor/ComputerUsage",
                });
            }

            if (publishApplicationsTimeline)
            {
                timelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "CyveTor/Applications",
                });
            }

            if (publishDocumentsTimeline)
            {
                timelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "CyveTor/Documents",
                });
            }

            server.Timelines = timelines.ToArray();

            server.PublishScreenshots = publishScreenshots;

            // A non-numeric interval leaves SyncInterval at its default instead of failing.
            if (int.TryParse(publishInterval, out var publishIntervalInt))
            {
                server.SyncInterval = publishIntervalInt;
            }

            if (loadTagsFromServerOption != "skip")
            {
                server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
            }

            if (logOnAs == "custom")
            {
                // A custom login with a blank username sets neither username nor password.
                if (!string.IsNullOrEmpty(clientUsername?.Trim()))
                {
                    server.Username = clientUsername.Trim();
                    server.Password = clientPassword;
                }
            }

            deploymentFile.Server = server;
        }

        // The request token is not passed on, so a cancelled request does not stop the save once
        // it has started.
        var addedDeploymentFile = await SaveSetupSettingsJsonAsync(deploymentFile, updatePassword, updateClientPassword, CancellationToken.None);
        // The returned XML is built from the saved file, so it holds the carried-over and encoded
        // passwords, not the raw form values.
        settings = JsonDeploymentFile.CreateCyveTorSettingsFromJson(addedDeploymentFile);

        // UTF8Encoding(true) emits a byte order mark at the start of the file.
        var stream = new MemoryStream(new UTF8Encoding(true).GetBytes(new MemoryXmlSerializer<CyveTorSettings>().Serialize(settings, false, true, true)));
        Response.ContentType = MediaTypes.ApplicationXml;
        Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorSettings.xml");
        return stream;
    }

    private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        {
            var oldDeploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
            // Stored passwords are encoded; they are decoded here so they can be copied into the
            // new file and encoded again with it.
            oldDeploymentFile?.ResetEncodedPasswords(false);

            if (!updateClientPassword)
            {
                if (newDeploymentFile.Server is not null)
                {
                    // When the client password is not being updated, the stored one is kept, but
                    // only if a username is set; with no username the password is cleared.
                    newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username) ? null : oldDeploymentFile?.Server?.Password;
                }
            }

            if (!updatePassword)
            {
                // The old database password is carried over only when the form sent a non-empty
                // one, so clearing the field removes the database password even without
                // updatePassword.
                if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                {
                    newDeploymentFile.Database.Password = oldDeploymentFile?.Database?.Password;
                }
            }

            // Passwords are decoded and compared in plain form above, and encoded only here, just
            // before the file is stored.
            newDeploymentFile.EncodePasswords();
        }

        using (var appSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
        {
            appSettingsUpdater.SetDeploymentFile(newDeploymentFile);
            await appSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return newDeploymentFile;
    }

    private string[]? SplitTrackingList(string? list)
    {
        if (list is null)
        {
            return null;
        }

        // Blank lines are dropped and each entry trimmed; a null list stays null rather than
        // becoming empty.
        return list.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToArray();
    }

    private void ParseJsonTrackingSchedule(JsonDeploymentFile json, bool trackingScheduleEnabled, string[]? trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo)
    {
        // A disabled schedule or no weekdays leaves Schedule unset; an empty array still creates a
        // schedule with no days.
        if (!trackingScheduleEnabled || trackingScheduleWeekdays is null)
        {
            return;
        }

        // Invalid times or day numbers throw here and fail the whole request.
        var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
        var trackTo = TimeSpan.Parse(trackingScheduleTo);
        json.Tracking.Schedule = new TrackingScheduleDto();
        // Every chosen day gets the same single window, written as hours and minutes, e.g. 8:30
        // becomes "08:30".
        json.Tracking.Schedule.Days = trackingScheduleWeekdays.Select(day => new Day(int.Parse(day),
            new[] { new TrackingEnabledDto(trackFrom.ToString("hh\\:mm"), trackTo.ToString("hh\\:mm")) })).ToArray();
    }

    private void ParseJsonTrackingLists(JsonDeploymentFile json, string? applicationTracking, string? applicationsList, string? webSiteTracking, string? webSitesList)
    {
        // Tracking lists are added only when applications or web sites are restricted.
        if (applicationTracking == "all" && webSiteTracking == "all")
        {
            return;
        }

        json.Tracking.TrackingLists = new TrackingListsDto
        {
            IncludeChildProcesses = false,
        };

        if (applicationTracking == "only")
        {
            json.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
        }
        else if (applicationTracking == "except")
        {
            json.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
        }

        if (webSiteTracking == "only")
        {
            json.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
        }
        else if (webSiteTracking == "except")
        {
            json.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
        }
    }
}
