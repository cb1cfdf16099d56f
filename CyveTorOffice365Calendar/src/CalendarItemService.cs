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
        // Each time takes the offset in force at that time, so an item or window spanning a
        // daylight-saving change keeps its wall-clock times. The item's times are UTC.
        TimeSpan itemOffset = timeZone.GetUtcOffset(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Utc)); 
        TimeSpan itemEndOffset = timeZone.GetUtcOffset(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Utc));
        // Example: an offset of +02:00 turns 08:00 into 10:00+02:00.
        DateTimeOffset itemStart = new DateTimeOffset(item.Start.DateTime.Add(itemOffset), itemOffset);
        DateTimeOffset itemEnd = new DateTimeOffset(item.End.DateTime.Add(itemEndOffset), itemEndOffset);
        DateTimeOffset from = new DateTimeOffset(fromLocalTime, timeZone.GetUtcOffset(fromLocalTime));
        DateTimeOffset to = new DateTimeOffset(toLocalTime, timeZone.GetUtcOffset(toLocalTime));
        
        // An item touching an edge is kept and comes back with zero length.
        if (itemStart > to || itemEnd < from)
            return null;
        itemStart = from > itemStart ? from : itemStart;
        itemEnd = to < itemEnd ? to : itemEnd;
        return new Office365CalendarItemStartEnd(itemStart, itemEnd);
    }
}
