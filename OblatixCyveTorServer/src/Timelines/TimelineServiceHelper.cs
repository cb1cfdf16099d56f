using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.Timelines;

public enum TimelineAccessType
{
    Read,
    Write,
}

/// <summary>
/// Who may reach a timeline: its owner, and whoever holds the operation: to read
/// <see cref="Operation.ViewTimelines" />, to write <see cref="Operation.EditContent" />.
/// </summary>
public class TimelineServiceHelper(IAuthorizationTokenAccessor authorizationTokenAccessor)
{
    /// <summary>
    /// With no user in the context the owner check fails, and the token alone decides.
    /// </summary>
    public bool HasAccess(int ownerId, Operation operation) =>
        UserContext.Current?.UserId == ownerId || authorizationTokenAccessor.Token.IsAuthorized(operation);

    public Task<bool> HasAccessToTimelineAsync(int ownerId, string? deviceDisplayName, string? environmentId, TimelineAccessType accessType,
        CancellationToken cancellationToken)
    {
        var hasAccess = HasAccess(ownerId, accessType == TimelineAccessType.Read ? Operation.ViewTimelines : Operation.EditContent);
        if (!hasAccess)
        {
            ApplicationLog.WriteInfo("User {0} may not {1} the timeline of user {2} on device {3} ({4}).",
                UserContext.Current?.UserId, accessType, ownerId, deviceDisplayName, environmentId);
        }

        // The check runs synchronously. The device name and environment id are used only in the
        // log.
        return Task.FromResult(hasAccess);
    }
}
