/*
 * Binds the JSON property value to TimeZone when deserializing.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Office365Calendar.DataAccess
{
    public record Office365TimeZoneDto(
        [property: JsonPropertyName("value")]
        string TimeZone 
    );
}
