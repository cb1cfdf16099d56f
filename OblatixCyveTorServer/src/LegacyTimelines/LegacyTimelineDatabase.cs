using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public record LegacyTimelineId(int Id, string PublishKey);

/// <summary>
/// The numbers by which devices of the version 2 API name their timelines, one per publish key.
/// </summary>
public class LegacyTimelineDatabase(SqlCoreDocumentDatabase database, TimelineDatabase timelineDatabase)
    : DocumentStore<LegacyTimelineId>(database, "LegacyTimelineId", l => l.Id)
{
    public async Task<Timeline?> GetTimelineAsync(string legacyTimelineId, CancellationToken cancellationToken = default)
    {
        var found = await GetAsync(DocumentQuery.All.WithIds(legacyTimelineId), cancellationToken).ConfigureAwait(false);
        if (found.Length == 0)
        {
            return null;
        }

        // Loads every timeline to match the publish key. SingleOrDefault throws if two timelines
        // share it.
        return (await timelineDatabase.GetAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.PublishKey == found[0].PublishKey);
    }

    public async Task<int?> GetLegacyTimelineIdAsync(string publishKey, CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).FirstOrDefault(l => l.PublishKey == publishKey)?.Id;

    public async Task<int> CreateAsync(string publishKey, CancellationToken cancellationToken = default) =>
        (await SaveAsync(new LegacyTimelineId(0, publishKey), id => new LegacyTimelineId(id, publishKey), cancellationToken).ConfigureAwait(false)).Id;

    public async Task DeleteAsync(string publishKey, CancellationToken cancellationToken = default)
    {
        var id = await GetLegacyTimelineIdAsync(publishKey, cancellationToken).ConfigureAwait(false);
        if (id != null)
        {
            // Deletes only the first entry found for this publish key.
            await DeleteAsync(DocumentQuery.All.WithIds(id.Value.ToString()), cancellationToken).ConfigureAwait(false);
        }
    }
}
