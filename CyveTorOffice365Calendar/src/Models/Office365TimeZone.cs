/*
 * Office365TimeZoneDto reads Graph's "value" field, and GetCalendarTimeZoneSetting copies it into
 * Office365TimeZone.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Office365Calendar.Models;

public record Office365TimeZone(string TimeZone);
public record Office365TimeZoneDto([property:JsonPropertyName("value")]string TimeZone);
