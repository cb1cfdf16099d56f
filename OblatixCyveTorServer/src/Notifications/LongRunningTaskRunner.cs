using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Notifications;

public class TaskAlreadyRunningException(string taskKey) : Exception($"Task {taskKey} is already running.");

/// <summary>
/// Runs work in the background, one run per task key at a time, with a notification that shows it
/// running and, when it fails, the failure. The work is cancelled when the server stops.
/// </summary>
public class LongRunningTaskRunner(NotificationService notificationService, IHostApplicationLifetime lifetime)
{
    private readonly ConcurrentDictionary<string, Notification> _running = new();

    public bool IsRunning(string taskKey) => _running.ContainsKey(taskKey);

    public void StartAndForget(string taskKey, Notification notification, Func<CancellationToken, Task> work)
    {
        if (!_running.TryAdd(taskKey, notification))
        {
            throw new TaskAlreadyRunningException(taskKey);
        }

        notificationService.Set(notification);
        _ = Task.Run(async () =>
        {
            try
            {
                await work(lifetime.ApplicationStopping).ConfigureAwait(false);
                notificationService.Remove(notification);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                notificationService.Set(notification with { Error = exception.Message });
            }
            finally
            {
                _running.TryRemove(taskKey, out _);
            }
        });
    }
}
