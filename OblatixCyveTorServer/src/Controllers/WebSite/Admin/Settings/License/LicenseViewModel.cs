/*
 * Carries license data for display: a type the caller must set, an optional name and key, and an
 * optional free-upgrade expiry date, quantity and key hash.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseViewModel
    {
        public string LicenseType { get; set; } = null!;
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string? LicenseKeyHash { get; set; }
    }
}
