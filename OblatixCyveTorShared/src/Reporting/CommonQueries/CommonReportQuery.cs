using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// What a report reads: the group types it counts and the timelines it may read.
/// </summary>
public record CommonReportQuery(ReportGroupType[] ReportGroupTypes, ReportTimeline[] Timelines)
{
    public string[] PublishKeys => Timelines.Select(t => t.PublishKey).ToArray();

    public bool Counts(ReportGroupType? reportGroupType) => reportGroupType != null && ReportGroupTypes.Contains(reportGroupType.Value);
}

public record ReportTimeline(string PublishKey, TimelineUser Owner, string? EnvironmentId);
