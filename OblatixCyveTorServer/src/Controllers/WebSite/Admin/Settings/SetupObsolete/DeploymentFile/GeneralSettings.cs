/*
 * Holds the deployment file's optional allow-edit and allow-exit flags; only AllowEdit is
 * converted.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class GeneralSettings
    {
        public Boolean? AllowEdit { get; set; }
        public Boolean? AllowExit { get; set; }
    }
}
