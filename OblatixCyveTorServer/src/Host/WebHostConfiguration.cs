using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Host;

/// <summary>
/// The web host's protocol and port from the settings file (web.host.protocol, web.host.portNumber).
/// </summary>
public class WebHostConfiguration
{
    public WebHostConfiguration(IGlobalAppSettingsSnapshot settingsFile)
    {
        Protocol = settingsFile.Get<string>("web.host.protocol") ?? "http";
        PortNumber = settingsFile.Get<string>("web.host.portNumber") ?? "8080";
    }

    public string Protocol { get; }

    public string PortNumber { get; }

    public string ListenUrl => $"{Protocol}://*:{PortNumber}";

    public string Url => $"{Protocol}://localhost:{PortNumber}";
}
