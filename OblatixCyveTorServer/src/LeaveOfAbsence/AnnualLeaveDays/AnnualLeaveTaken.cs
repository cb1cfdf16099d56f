using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

/// <summary>
/// The work days of leave taken in a year. Leave taken up to the carry-over expiration date uses
/// the carried-over days first (<see cref="CarryOverDays" />); the rest (<see cref="Days" />)
/// counts against the year's allowance.
/// </summary>
public record AnnualLeaveTaken(int Days, int CarryOverDays)
{
    /// <summary>
    /// A work day is a day other than Saturday, Sunday or a work-free day, unless it is an
    /// additional work day. A day under two leaves counts once.
    /// </summary>
    public static AnnualLeaveTaken Create(
        int year,
        int carryOverDays,
        DateOnly? carryOverExpirationDate,
        IEnumerable<Interval<DateOnly>> taken,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
    {
        var workDays = taken
            .SelectMany(i => Enumerable.Range(0, i.End.DayNumber - i.Start.DayNumber + 1).Select(i.Start.AddDays))
            .Where(d => d.Year == year)
            .Distinct()
            .Where(d => additionalWorkDays.ContainsKey(d) || d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !workFreeDays.ContainsKey(d))
            .ToArray();
        var carryOverUsed = Math.Min(carryOverDays, workDays.Count(d => d <= carryOverExpirationDate));
        return new AnnualLeaveTaken(workDays.Length - carryOverUsed, carryOverUsed);
    }
}
