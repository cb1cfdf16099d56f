namespace Oblatix.CyveTor.Shared.SystemInformation;

public class SystemInfo
{
    public static readonly SystemInfo Current = new();

    public bool IsWindows() => OperatingSystem.IsWindows();
}
