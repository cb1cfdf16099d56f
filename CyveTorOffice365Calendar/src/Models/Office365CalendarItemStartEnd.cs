namespace CyveTor.Office365Calendar.Models;

/// <summary>
/// When built by GetTimes, each time carries the offset in force at that time.
/// </summary>
public record Office365CalendarItemStartEnd(DateTimeOffset StartTime, DateTimeOffset EndTime);
