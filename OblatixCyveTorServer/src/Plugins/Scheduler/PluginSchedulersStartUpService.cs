/*
 * Starts every scheduler held in the plugin scheduler registry when the application starts, and
 * stops them on shutdown. Each scheduler is handled in its own try block, so an exception from one
 * is logged with its type and the loop moves on to the rest.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Plugins.Scheduler;

public class PluginSchedulersStartUpService : IStartupService
{
    private readonly PluginSchedulerRegistry _pluginSchedulerRegistry;
    private readonly ILogger<PluginSchedulersStartUpService> _logger;

    public PluginSchedulersStartUpService(PluginSchedulerRegistry pluginSchedulerRegistry,
        ILogger<PluginSchedulersStartUpService> logger)
    {
        _pluginSchedulerRegistry = pluginSchedulerRegistry;
        _logger = logger;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Each entry of Schedulers holds a collection in its Value, and SelectMany flattens all of
        // them into one sequence.
        var schedulers = _pluginSchedulerRegistry.Schedulers.SelectMany(x => x.Value);
        foreach (var scheduler in schedulers)
        {
            try
            {
                scheduler.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Could not start plugin scheduler {scheduler.GetType()}");
            }
        }

        // Both methods finish synchronously and return tasks that are already completed.
        return Task.FromResult(StartupServiceStartResult.Run);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        var schedulers = _pluginSchedulerRegistry.Schedulers.SelectMany(x => x.Value);
        foreach (var scheduler in schedulers)
        {
            try
            {
                scheduler.Stop();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Could not stop plugin scheduler {scheduler.GetType()}");
            }
        }

        return Task.FromResult(true);
    }
}
