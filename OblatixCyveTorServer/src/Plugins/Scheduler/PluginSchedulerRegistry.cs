namespace Oblatix.CyveTor.Server.Plugins.Scheduler;

/// <summary>
/// A plug-in's background work, started and stopped with the server.
/// </summary>
public interface IPluginScheduler
{
    void Start();

    void Stop();
}

/// <summary>
/// The schedulers the plug-ins register, by plug-in id.
/// </summary>
public class PluginSchedulerRegistry
{
    private readonly Dictionary<string, List<IPluginScheduler>> _schedulers = new();

    public IReadOnlyDictionary<string, IEnumerable<IPluginScheduler>> Schedulers
    {
        get
        {
            lock (_schedulers)
            {
                return _schedulers.ToDictionary(x => x.Key, x => (IEnumerable<IPluginScheduler>)x.Value.ToArray());
            }
        }
    }

    public void Register(string pluginId, IPluginScheduler scheduler)
    {
        lock (_schedulers)
        {
            if (!_schedulers.TryGetValue(pluginId, out var schedulers))
            {
                _schedulers[pluginId] = schedulers = new List<IPluginScheduler>();
            }

            schedulers.Add(scheduler);
        }
    }
}
