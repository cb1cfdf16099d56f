using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// A message to a user about work the server does for them: in progress, or failed.
/// </summary>
/// <param name="Key">Names the notification among the user's; a newer one of the key replaces the older.</param>
/// <param name="TaskKey">The background task it tells of.</param>
/// <param name="InProgressTextKey">The translation key of the text while the task runs.</param>
/// <param name="ErrorTextKey">The translation key of the text when it failed.</param>
public record Notification(int UserId, string Key, string? Url, string TaskKey, string InProgressTextKey, string ErrorTextKey)
{
    public string? Error { get; init; }
}

public static class CreateNotification
{
    public static Notification UserInProgress(int userId, string key, string? url, string taskKey, string inProgressTextKey, string errorTextKey) =>
        new(userId, key, url, taskKey, inProgressTextKey, errorTextKey);
}

/// <summary>
/// The users' notifications, kept while the server runs.
/// </summary>
public class NotificationService
{
    private readonly ConcurrentDictionary<(int UserId, string Key), Notification> _notifications = new();

    public void Set(Notification notification) => _notifications[(notification.UserId, notification.Key)] = notification;

    public void Remove(Notification notification) => _notifications.TryRemove((notification.UserId, notification.Key), out _);

    public Notification[] GetForUser(int userId) => _notifications.Values.Where(n => n.UserId == userId).ToArray();

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        foreach (var notification in GetForUser(userId))
        {
            Remove(notification);
        }

        return Task.CompletedTask;
    }
}
