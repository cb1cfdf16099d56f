namespace CyveTor.Office365Calendar.Models;

/// <summary>
/// When built by GetTimes, both times share the offset taken at the item's start.
/// </summary>
public record Office365CalendarItemStartEnd(DateTimeOffset StartTime, DateTimeOffset EndTime);
