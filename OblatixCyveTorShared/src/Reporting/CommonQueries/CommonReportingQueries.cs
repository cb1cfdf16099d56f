using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// The real times from <see cref="From" /> up to <see cref="To" /> that an hourly report reads.
/// </summary>
public record HourQuery(DateTime From, DateTime To);

public class CommonReportingQueries
{
    /// <summary>
    /// The span of the shifted days from <paramref name="from" /> to <paramref name="to" />, that day included when
    /// <paramref name="toInclusive" />.
    /// </summary>
    public HourQuery GetHourQueryByTable(DateTime from, DateTime to, bool toInclusive, DayStartShift dayStartShift) =>
        new(from.AddHours(dayStartShift.Hours), (toInclusive ? to.AddDays(1) : to).AddHours(dayStartShift.Hours));
}
