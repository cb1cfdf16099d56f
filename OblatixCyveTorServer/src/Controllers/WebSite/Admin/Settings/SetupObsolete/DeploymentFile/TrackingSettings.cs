/*
 * Holds the deployment file's tracking options: tracking lists, schedule, off-the-record and
 * private browsing flags, and the inactivity threshold, all copied into user settings, with the
 * schedule converted first.
 */
using System;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class TrackingSettings

    {
        public TrackingListsDto TrackingLists { get; set; }
        public TrackingScheduleDto Schedule { get; set; }
        public Boolean? AllowOffTheRecord { get; set; }
        public Boolean? TrackPrivateBrowsing { get; set; }
        public Int32? AwayWhenInactiveFor { get; set; }
    }
}
