/*
 * Report group-type helpers: the set of group types that hold apps or URL addresses, and a check
 * for whether a top group is a browser application.
 */
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class GroupTypesExtensions
{
    public static readonly IReadOnlySet<ReportGroupType> ReportGroupTypes = new HashSet<ReportGroupType>
    { ReportGroupType.App, ReportGroupType.UrlAddress };

    public static bool IsBrowserApp(this TopGroup topGroup)
    {
        return topGroup.ReportGroupType == ReportGroupType.App
               && Settings.Browsers.IsBrowser(topGroup.Key);
    }
}
