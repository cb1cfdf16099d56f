/*
 * Maps a report grouping kind onto the matching assignment grouping kind.
 */
using System;
using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ReportGroupTypeExtensions
{
    public static AssignmentGroupType ToAssignmentGroupType(this ReportGroupType reportGroupType)
    {
        // Any other value, including an undefined enum value, throws ArgumentOutOfRangeException
        // rather than falling back to a default.
        return reportGroupType switch
        {
            ReportGroupType.Program => AssignmentGroupType.Application,
            ReportGroupType.WebSite => AssignmentGroupType.WebSite,
            _ => throw new ArgumentOutOfRangeException(nameof(reportGroupType), reportGroupType, null)
        };
    }
}
