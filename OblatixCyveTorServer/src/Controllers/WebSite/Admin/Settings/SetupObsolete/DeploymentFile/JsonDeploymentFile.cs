/*
 * Maps the legacy client deployment file into a CyveTorSettings object. The constructor creates
 * every section except Paths and Server, so an instance built without setting those two still has
 * the other sections to read. CreateCyveTorSettingsFromJson copies only values that are present:
 * data directory, password, license and sync interval are skipped when empty or null, and the tray
 * icon entry is written only when explicitly hidden. User settings, the upgrade check and a
 * one-entry server list are always written.
 */
using Oblatix.CyveTor.Shared.UserSettings.Dto;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    /// <summary>
    /// Shape of the older client deployment file, read so it can be turned into CyveTorSettings.
    /// </summary>
    public class JsonDeploymentFile
    {
        public JsonDeploymentFile()
        {
            Licensing = new LicensingSettings();
            Database = new DatabaseSettings();
            AutomaticVersionCheck = new AutomaticVersionCheckSettings();
            General = new GeneralSettings();
            Screenshots = new ScreenshotsSettings();
            PrivacyAndNotifications = new PrivacyAndNotificationsSettings();
            Tracking = new TrackingSettings();
        }

        public LicensingSettings Licensing { get; set; }
        /// <summary>
        /// Paths and Server are not created by the constructor and may be null, which is why the
        /// conversion reads them with null-conditional access.
        /// </summary>
        public PathsSettings Paths { get; set; }
        public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; }
        public GeneralSettings General { get; set; }
        public ScreenshotsSettings Screenshots { get; set; }
        public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }
        public TrackingSettings Tracking { get; set; }
        public DatabaseSettings Database { get; set; }
        public SettingsServer Server { get; set; }

        public static CyveTorSettings CreateCyveTorSettingsFromJson(JsonDeploymentFile jsonSettings)
        {
            var cyveTorSettings = new CyveTorSettings();
            if(!string.IsNullOrEmpty(jsonSettings.Paths?.DataDir))
            cyveTorSettings.DataDirectory = new CyveTorSettingsDataDirectory() {Path = jsonSettings.Paths.DataDir};

            // A null ShowTrayIcon counts as true, so only an explicit false writes TrayIcon with
            // Show false; null or true leaves TrayIcon unset.
            if (!(jsonSettings.PrivacyAndNotifications.ShowTrayIcon ?? true))
                cyveTorSettings.TrayIcon = new CyveTorSettingsTrayIcon() {Show = false};

            if(!string.IsNullOrEmpty(jsonSettings.Database?.Password))
                cyveTorSettings.Password = new CyveTorSettingsValue() {Value = jsonSettings.Database.Password};

            // A missing Server section or a null SyncInterval leaves TimelinePublisher unset.
            if (jsonSettings.Server?.SyncInterval != null)
                cyveTorSettings.TimelinePublisher = new CyveTorSettingsTimelinePublisher()
                    {PublishInterval = jsonSettings.Server?.SyncInterval};

            // These reads have no null guard and rely on General, Tracking,
            // PrivacyAndNotifications and Screenshots being present; nullable values are copied as
            // they are.
            cyveTorSettings.UserSettings = new UserSettingsDto()
            {
                AllowEdit = jsonSettings.General.AllowEdit,
                AllowOffTheRecord = jsonSettings.Tracking.AllowOffTheRecord,
                AwayWhenInactiveFor = jsonSettings.Tracking.AwayWhenInactiveFor,
                ComingFromAwayNotification = jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification,
                EnableScreenshots = jsonSettings.Screenshots.EnableScreenshots,
                TrackPrivateBrowsing = jsonSettings.Tracking.TrackPrivateBrowsing,
                TrackingLists = jsonSettings.Tracking.TrackingLists,
                TrackingSchedule = LegacyTrackingScheduleDto.ToLegacyTrackingSchedule(jsonSettings.Tracking.Schedule)
            };

            // Licensing is read without a null guard; a null or empty license leaves License
            // unset.
            if(!string.IsNullOrEmpty(jsonSettings.Licensing.License))
                cyveTorSettings.License = new CyveTorSettingsValue()
                {
                    Value = jsonSettings.Licensing.License
                };
            // Upgrade is always set, even when Enabled is null.
            cyveTorSettings.Upgrade = new CyveTorSettingsUpgrade()
            {
                Check = jsonSettings.AutomaticVersionCheck.Enabled
            };

            // The array always holds exactly one entry, built from Server even when Server is
            // null.
            cyveTorSettings.Servers = new CyveTorSettingsServer[]
            {
                SettingsServer.CreateCyveTorSettingsServerFromJsonServer(jsonSettings.Server)
            };
            

            return cyveTorSettings;
        }
    }
}
