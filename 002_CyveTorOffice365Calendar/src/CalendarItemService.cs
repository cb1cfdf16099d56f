using System;
using CyveTor.Office365Calendar.Models;

namespace CyveTor.Office365Calendar;

public static class CalendarItemService
{
    
    /// <summary>
    /// Returns null when the item lies wholly outside the window; otherwise the item's times are
    /// clipped to fit inside it.
    /// </summary>
    public static Office365CalendarItemStartEnd? GetTimes(this CalendarItem item, TimeZoneInfo timeZone, DateTime fromLocalTime, DateTime toLocalTime)
    {
        // The offset is taken at the item's start and reused for its end and the window.
        TimeSpan itemOffset = timeZone.GetUtcOffset((item.Start).DateTime); 
        // Example: an offset of +02:00 turns 08:00 into 10:00+02:00.
        DateTimeOffset itemStart = new DateTimeOffset((item.Start).DateTime.Add(itemOffset), itemOffset);
        DateTimeOffset itemEnd = new DateTimeOffset((item.End).DateTime.Add(itemOffset), itemOffset);
        DateTimeOffset from = new DateTimeOffset(fromLocalTime, itemOffset);
        DateTimeOffset to = new DateTimeOffset(toLocalTime, itemOffset);
        
        // An item touching an edge is kept and comes back with zero length.
        if (itemStart > to || itemEnd < from)
            return null;
        itemStart = from > itemStart ? from : itemStart;
        itemEnd = to < itemEnd ? to : itemEnd;
        return new Office365CalendarItemStartEnd(itemStart, itemEnd);
    }
}
