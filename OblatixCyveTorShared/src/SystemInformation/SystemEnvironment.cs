using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Shared.SystemInformation;

/// <summary>
/// Named facts about a device or the server: "environmentId", "deviceName", "deviceSystemName",
/// "operatingSystem", "deviceAddress" and what else a client sends.
/// </summary>
public class SystemEnvironment : Dictionary<string, string?>
{
    public SystemEnvironment()
    {
    }

    public SystemEnvironment(IDictionary<string, string?> values)
        : base(values)
    {
    }

    public string? EnvironmentId => TryGetValue("environmentId", out var id) ? id : null;

    /// <summary>
    /// The machine this server runs on, with the values the settings add.
    /// </summary>
    public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, IDictionary<string, string?>? values = null)
    {
        var environment = new SystemEnvironment(values ?? new Dictionary<string, string?>());
        environment["deviceSystemName"] = systemInfo.MachineName;
        environment["operatingSystem"] = systemInfo.OperatingSystem;
        return environment;
    }

    /// <summary>
    /// The environment object a device sent with its upload (read as an expando or a JSON object);
    /// values that are not text are kept as their text.
    /// </summary>
    public static SystemEnvironment? CreateFromLegacy(dynamic? clientEnvironment)
    {
        if (clientEnvironment == null)
        {
            return null;
        }

        var environment = new SystemEnvironment();
        foreach (var value in clientEnvironment)
        {
            environment[(string)value.Key] = value.Value?.ToString();
        }

        return environment;
    }
}

public record SystemInfo(string MachineName, string OperatingSystem)
{
    public static readonly SystemInfo Current = new(Environment.MachineName,
        System.OperatingSystem.IsWindows() ? "Windows" : System.OperatingSystem.IsMacOS() ? "macOS" : RuntimeInformation.OSDescription.Split(' ')[0]);

    public bool IsWindows() => System.OperatingSystem.IsWindows();
}
