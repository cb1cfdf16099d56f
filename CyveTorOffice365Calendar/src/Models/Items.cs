/*
 * These records are the JSON shapes of Graph calendar events, each mapping a lowercase field name
 * onto a record property.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Office365Calendar.Models;

public record CalendarItem([property:JsonPropertyName("id")]string Id, [property:JsonPropertyName("categories")]List<object> Categories, [property:JsonPropertyName("subject")]string Subject, [property:JsonPropertyName("start")]Start Start, [property:JsonPropertyName("end")]End End, [property:JsonPropertyName("location")]Location Location, [property:JsonPropertyName("isAllDay")]bool IsAllDay);
/// <summary>
/// GetTimes treats DateTime as UTC and never reads the TimeZone string beside it, and the same
/// holds for End.
/// </summary>
public record Start([property:JsonPropertyName("dateTime")]DateTime DateTime, [property:JsonPropertyName("timeZone")] string TimeZone);

public record End([property:JsonPropertyName("dateTime")] DateTime DateTime, [property:JsonPropertyName("timeZone")]string TimeZone);

public record Location([property:JsonPropertyName("displayName")]string DisplayName);
