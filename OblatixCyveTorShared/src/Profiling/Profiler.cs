using System.Diagnostics;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Profiling;

/// <summary>
/// Measures a piece of work: disposing what <see cref="Task" /> returns logs its duration when it took
/// longer than <see cref="SlowThreshold" />.
/// </summary>
public static class Profiler
{
    public static TimeSpan SlowThreshold { get; set; } = TimeSpan.FromSeconds(5);

    public static IDisposable Task(string name, string? details = null)
    {
        var stopwatch = Stopwatch.StartNew();
        return new AsyncHelpers.AsyncLock.Releaser(() =>
        {
            if (stopwatch.Elapsed > SlowThreshold)
            {
                ApplicationLog.WriteInfo($"{name} {details} took {stopwatch.Elapsed}");
            }
        });
    }
}
