using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// The timelines the server keeps for each user in its own environment: the user's tags, and the
/// auto-tag settings.
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService, TimelineDatabase timelineDatabase)
{
    /// <summary>
    /// Timelines with this environment id are the server's own; IsServerTimeline tells them apart
    /// from device timelines.
    /// </summary>
    public const string ServerEnvironmentId = "server";

    /// <summary>
    /// Serialises get-or-create per user and schema. It is an instance field, so it only holds
    /// within one instance of this service.
    /// </summary>
    private readonly AsyncLockWithKey _createLock = new();

    public Task<Timeline?> GetServerTagTimelineAsync(int userId, CancellationToken cancellationToken = default) =>
        GetServerTimelineAsync(userId, ChangeLogSchemas.Tag, cancellationToken);

    public Task<Timeline> EnsureServerTagTimelineCreatedForUserAsync(ServerUser user, CancellationToken cancellationToken = default) =>
        EnsureServerTimelineCreatedAsync(user.UserId, ChangeLogSchemas.Tag, "Tags", cancellationToken);

    public bool IsServerTimeline(Timeline timeline) => timeline.EnvironmentId == ServerEnvironmentId;

    public async Task<Timeline?> GetServerTimelineAsync(int userId, ChangeLogSchema schema, CancellationToken cancellationToken)
    {
        var timelines = await timelineDatabase.GetByOwnerAsync(userId, cancellationToken).ConfigureAwait(false);
        // Matched by schema type name. If several match, the first one wins.
        return timelines.FirstOrDefault(t => IsServerTimeline(t) && t.Schema.Type.Name == schema.Type.Name);
    }

    public async Task<Timeline> EnsureServerTimelineCreatedAsync(int userId, ChangeLogSchema schema, string name, CancellationToken cancellationToken)
    {
        // The key is "userId/schema type name", for example "7/" followed by the name. The check
        // and the create run under the lock, so concurrent calls for one user and schema create a
        // single timeline. Other users and schemas do not wait.
        using var _ = await _createLock.LockAsync($"{userId}/{schema.Type.Name}", cancellationToken).ConfigureAwait(false);
        var environment = new SystemEnvironment { ["environmentId"] = ServerEnvironmentId, ["deviceName"] = "Server" };
        // Returns the existing timeline when there is one; otherwise creates it with a fresh id.
        return await GetServerTimelineAsync(userId, schema, cancellationToken).ConfigureAwait(false)
            ?? await timelineService.CreateTimelineAsync(
                new CreateTimeline(TimelineIdConverter.CreateNew(), null, environment, userId, name, schema, null, null, null), cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The timeline whose properties hold a user's auto-tag settings; reached by the user and by
/// whoever holds the operation.
/// </summary>
public class ServerAutoTagTimelineService(ServerTagTimelineService serverTagTimelineService, TimelineServiceHelper timelineServiceHelper)
{
    /// <summary>
    /// Throws before reading anything if access is denied. Returns null while the timeline has not
    /// been created.
    /// </summary>
    public Task<Timeline?> GetAutoTagTimelineAsync(int userId, Operation operation, CancellationToken cancellationToken = default)
    {
        if (!timelineServiceHelper.HasAccess(userId, operation))
        {
            throw new OperationNotAuthorizedException(operation);
        }

        return serverTagTimelineService.GetServerTimelineAsync(userId, ChangeLogSchemas.AutoTag, cancellationToken);
    }

    /// <summary>
    /// Does no access check, unlike GetAutoTagTimelineAsync.
    /// </summary>
    public Task<Timeline> EnsureAutoTagTimelineCreatedForUserAsync(ServerUser user, CancellationToken cancellationToken = default) =>
        serverTagTimelineService.EnsureServerTimelineCreatedAsync(user.UserId, ChangeLogSchemas.AutoTag, "Auto tags", cancellationToken);
}
