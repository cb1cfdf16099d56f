/*
 * Holds the license fields submitted for update: a required type and an optional name and key.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicensePostViewModel
    {
        public string LicenseType { get; set; } = null!;
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
    }
}
