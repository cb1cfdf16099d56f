namespace Oblatix.CyveTor.Server.WorkFreeDays;

/// <summary>
/// A date named in the work calendar: a day off such as a public holiday, or an extra work day.
/// </summary>
public record WorkDayWithName(DateOnly Date, string? Name);
