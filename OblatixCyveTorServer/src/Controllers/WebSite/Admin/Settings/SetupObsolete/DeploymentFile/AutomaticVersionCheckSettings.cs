/*
 * Holds the deployment file's optional flag for automatic version checks.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class AutomaticVersionCheckSettings

    {
        public Boolean? Enabled { get; set; }
    }
}
