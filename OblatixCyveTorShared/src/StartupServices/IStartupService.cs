namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// A service started with the host and stopped with it.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

public enum StartupServiceStartResult
{
    /// <summary>
    /// Started and running until stopped.
    /// </summary>
    Run,

    /// <summary>
    /// Its start work is done.
    /// </summary>
    Success,
}
