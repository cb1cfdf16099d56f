/*
 * Describes one timeline for listing: owner name, key, schema, display name, last update time,
 * current change id, version and device, plus flags for whether it may be deleted or merged.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class TimelineViewModel
    {
        public string? Username { get; set; }
        public string TimelineKey { get; set; } = null!;
        public string SchemaName { get; set; } = null!;
        public string? DisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public int CurrentChangeId { get; set; }
        public string Version { get; set; } = null!;
        public string? DeviceDisplayName { get; set; }

        public bool CanDelete { get; set; }

        public bool CanMerge { get; set; }
    }
}
