/*
 * Holds the deployment file's optional tray icon and coming-from-away notification flags.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class PrivacyAndNotificationsSettings

    {
        public Boolean? ShowTrayIcon { get; set; }
        public Boolean? ComingFromAwayNotification { get; set; }
    }
}
