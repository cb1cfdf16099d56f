/*
 * Holds the license string from the legacy deployment file.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class LicensingSettings

    {
        public string License { get; set; }
    }
}
