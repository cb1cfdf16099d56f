using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// A timeline of one day as the analytics pages draw it: its groups and its activities.
/// </summary>
public record TimelineDetailsViewModel(
    string TimelineKey,
    string? Name,
    string? Color,
    bool IsEditable,
    bool IsCalculated,
    string? CacheId,
    TimelineDetailsGroupViewModel[] Groups,
    TimelineDetailsActivityViewModel[] Activities);

public class TimelineDetailsGroupViewModel
{
    public string GroupId { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string Color { get; init; } = "";
}

/// <summary>
/// An activity shown from <see cref="StartTime" /> to <see cref="EndTime" />, which may be cut from its own times.
/// </summary>
public class TimelineDetailsActivityViewModel(
    ActivityReportActivity activity,
    DateTime startTime,
    DateTime endTime,
    bool isEditable,
    string? notes,
    string? color,
    CalculatedActivityIdFactory calculatedActivityIdFactory)
{
    public int Id { get; } = calculatedActivityIdFactory.Next();

    public string? GroupId { get; } = activity.GroupId?.ToString();

    public string? Name { get; } = activity.Name;

    public string? Notes { get; } = notes ?? activity.Notes;

    public string? Color { get; } = color;

    public bool IsEditable { get; } = isEditable;

    public DateTime StartTime { get; } = startTime;

    public DateTime EndTime { get; } = endTime;
}

/// <summary>
/// Numbers the activities a timeline is calculated into, from 1.
/// </summary>
public class CalculatedActivityIdFactory
{
    private int _lastId;

    public int Next() => Interlocked.Increment(ref _lastId);
}
