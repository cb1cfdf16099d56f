using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Oblatix.CyveTor.Server.Host.WindowsService;

/// <summary>
/// The Windows service "CyveTor Server" that runs this program with the command start.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsServiceHelper
{
    public const string ServiceName = "CyveTor Server";

    /// <summary>
    /// sc.exe needs the space after "start=" and "binPath=". The escaped quotes keep a program path
    /// with spaces whole, with "start" as its argument.
    /// </summary>
    public static bool Install() => RunSc($"create \"{ServiceName}\" start= auto binPath= \"\\\"{Environment.ProcessPath}\\\" start\"");

    public static bool Uninstall() => RunSc($"delete \"{ServiceName}\"");

    public static bool IsInstalled() => ServiceController.GetServices().Any(x => x.ServiceName == ServiceName);

    public static bool IsRunning()
    {
        using var service = new ServiceController(ServiceName);
        // Reading Status throws when the service is not installed, so check IsInstalled first.
        return service.Status == ServiceControllerStatus.Running;
    }

    public static void Start()
    {
        using var service = new ServiceController(ServiceName);
        service.Start();
    }

    private static bool RunSc(string arguments)
    {
        // Blocks until sc.exe exits; only exit code 0 counts as success.
        using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { CreateNoWindow = true })!;
        process.WaitForExit();
        return process.ExitCode == 0;
    }
}
