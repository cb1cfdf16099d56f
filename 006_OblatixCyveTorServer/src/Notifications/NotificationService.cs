namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// The users' notifications. Only what the user service calls is here; until notifications are
/// stored there are none.
/// </summary>
public class NotificationService
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => Task.CompletedTask;
}
