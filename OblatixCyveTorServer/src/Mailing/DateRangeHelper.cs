using System.Globalization;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Mailing;

public static class DateRangeHelper
{
    /// <summary>
    /// A year as "2024", a month as "May 2024" in the texts' language, a week as its first and last day.
    /// </summary>
    public static string Format(MailingDateRangeType rangeType, Interval<DateOnly> range, Translation translation)
    {
        var culture = CultureInfo.GetCultureInfo(translation.Key.Language);
        return rangeType switch
        {
            MailingDateRangeType.Year => range.Start.Year.ToString(culture),
            MailingDateRangeType.Month => range.Start.ToString("MMMM yyyy", culture),
            _ => $"{range.Start.ToString("d", culture)} - {range.End.ToString("d", culture)}",
        };
    }
}
