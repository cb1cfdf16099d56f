/*
 * Carries one database's summary for display as plain settable properties: identifiers, user and
 * device names, timeline count, last update time, versions, rename/delete/server flags, and nested
 * timeline and screenshot diagnostic rows.
 */
using System;
using Oblatix.CyveTor.Server.Screenshots;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    /// <summary>
    /// Has only auto-implemented properties with no initializers, so every string and array starts
    /// as null until whoever builds the model sets it.
    /// </summary>
    public class DatabaseViewModel
    {
        public string DatabaseId { get; set; }

        public string[] Usernames { get; set; }

        public string[] UserDisplayNames { get; set; }

        public string DeviceDisplayName { get; set; }

        public int NoOfTimelines { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public string[] Versions { get; set; }

        public bool CanRename { get; set; }

        public bool CanDelete { get; set; }

        public bool IsServerDatabase { get; set; }

        public TimelineViewModel[] Timelines { get; set; }

        public ScreenshotsDiagnosticsViewModel[] ScreenshotsDiagnostics { get; set; }
    }
}
