/*
 * Holds the data directory path from the legacy deployment file.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class PathsSettings

    {
        public string DataDir { get; set; }
    }
}
