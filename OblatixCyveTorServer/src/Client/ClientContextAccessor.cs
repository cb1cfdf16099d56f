using Oblatix.CyveTor.Server.TimeZone;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Client;

/// <summary>
/// What the server knows of the client's situation: its local time, the time in the time zone set for the reports.
/// </summary>
public record ClientContext(DateTime Time);

public interface IClientContextAccessor
{
    ClientContext Context { get; }
}

public class ClientContextAccessor(GlobalAppSettings globalAppSettings) : IClientContextAccessor
{
    public ClientContext Context => new(globalAppSettings.GetSnapshot().GetTimeZoneInfoOrLocal().Now());
}
