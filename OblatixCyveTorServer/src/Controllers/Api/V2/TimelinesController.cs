using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2;

/// <param name="SchemaName">What the timeline holds, e.g. "CyveTor/Applications" or "CyveTor/Tags".</param>
/// <param name="EnvironmentId">The device's id.</param>
public record DeviceTimelineResource(string SchemaName, string EnvironmentId, string? DeviceName, string? Name);

/// <summary>
/// Gives a device its timeline of a schema before its first upload: the one it has, or a new one.
/// </summary>
[Route("api/timelines")]
[Authorize]
public class TimelinesController(
    ITimelineService timelineService,
    TimelineDatabase timelineDatabase,
    LegacyTimelineDatabase legacyTimelineDatabase,
    TimelineLockService timelineLockService,
    IUserAccessor userAccessor) : Controller
{
    [HttpPost]
    [ApiVersion(2)]
    public async Task<UpdateStateResource> Post([FromBody] DeviceTimelineResource device, CancellationToken cancellationToken)
    {
        var owner = userAccessor.User;
        // Matches owner, environment id and schema name. Timelines that have a source are never
        // handed to a device here.
        var timeline = (await timelineDatabase.GetByOwnerAsync(owner.UserId, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.EnvironmentId == device.EnvironmentId && t.Schema.Type.Name == device.SchemaName && t.Source == null);
        if (timeline == null)
        {
            var environment = new SystemEnvironment { ["environmentId"] = device.EnvironmentId, ["deviceName"] = device.DeviceName };
            // A fresh key and the device's name; the remaining optional parts are null.
            timeline = await timelineService.CreateTimelineAsync(
                new CreateTimeline(TimelineIdConverter.CreateNew(), null, environment, owner.UserId, device.Name, ChangeLogSchemas.Get(device.SchemaName), null, null, null),
                cancellationToken).ConfigureAwait(false);
        }

        // The state carries whether the timeline is locked and the legacy id found by publish key.
        return UpdateStateResource.Create(timeline, timelineLockService.IsTimelineLocked(timeline.TimelineKey),
            await legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false));
    }
}
