/*
 * One calendarview page holds its events and the next page's link, which is null on the last page.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Office365Calendar.Models;

public record GetCalendarResponse([property:JsonPropertyName("@odata.nextLink")]string? NextPage,[property:JsonPropertyName("value")]CalendarItem[] Value);
