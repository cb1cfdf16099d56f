using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int UserId, TagCombinationListItem[] TagCombinations);

public record TagCombinationListItem(string Name, string? Color);

/// <summary>
/// Each user's list of tag combinations, one document per user.
/// </summary>
public class TagCombinationListDatabase(SqlCoreDocumentDatabase database, ITenantAccessor tenantAccessor)
    : DocumentStore<TagCombinationList>(database, "TagCombinationList", l => l.UserId)
{
    public async Task<TagCombinationList?> GetAsync(int userId, CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public Task<TagCombinationList> SaveAsync(TagCombinationList list, CancellationToken cancellationToken = default) =>
        SaveAsync(list, _ => list, cancellationToken);

    /// <summary>
    /// With multitenancy each user is a tenant: the tenant's own list goes.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        tenantAccessor.Tenant.UserId is { } userId ? DeleteAsync(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken) : Task.CompletedTask;
}
