/*
 * Holds the database password read from the legacy deployment file.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
    public class DatabaseSettings

    {
        public string Password { get; set; }
    }
}
