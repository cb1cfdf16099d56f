/*
 * Holds the deployment file's optional flag for enabling screenshots.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class ScreenshotsSettings

    {
        public Boolean? EnableScreenshots { get; set; }
    }
}
