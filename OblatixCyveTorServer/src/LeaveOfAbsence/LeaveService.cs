using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Leave of absence: the leaves of the users as the callers ask for them.
/// </summary>
public class LeaveService(LeaveDatabase leaveDatabase)
{
    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) => leaveDatabase.GetAllAsync(cancellationToken);

    public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken) =>
        (await leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();

    /// <summary>
    /// The leaves of the built-in annual leave type that match the query.
    /// </summary>
    public async Task<Leave[]> GetAnnualLeavesAsync(LeaveQuery query, CancellationToken cancellationToken) =>
        (await GetAsync(query, cancellationToken).ConfigureAwait(false)).Where(l => l.LeaveTypeId == LeaveType.AnnualLeave.Id).ToArray();

    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        var leaves = await leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        await leaveDatabase.DeleteAsync(leaves.Where(l => l.UserId == userId).Select(l => l.Id).ToArray(), cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The leaves, one document each.
/// </summary>
public class LeaveDatabase(SqlCoreDocumentDatabase database) : DocumentStore<Leave>(database, "Leave", l => l.Id)
{
    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken = default) => GetAsync(DocumentQuery.All, cancellationToken);

    /// <summary>
    /// Stores the leave; a leave with id 0 is created and given the next free id.
    /// </summary>
    public Task<Leave> SaveAsync(Leave leave, CancellationToken cancellationToken = default) =>
        SaveAsync(leave, id => leave with { Id = id }, cancellationToken);

    public Task DeleteAsync(int[] ids, CancellationToken cancellationToken = default) =>
        DeleteAsync(DocumentQuery.All.WithIds(ids.Select(id => id.ToString()).ToArray()), cancellationToken);
}

/// <summary>
/// The leave types of the current tenant, the built-in annual leave type first.
/// </summary>
public class LeaveTypeDatabase(SqlCoreDocumentDatabase database, ITenantAccessor tenantAccessor)
    : DocumentStore<LeaveType>(database, "LeaveType", t => t.Id)
{
    public async Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken = default) =>
        [LeaveType.AnnualLeave, ..await GetStoredAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false)];

    /// <summary>
    /// A stored type of the tenant; the built-in type is not among them.
    /// </summary>
    public async Task<LeaveType?> GetAsync(int id, CancellationToken cancellationToken = default) =>
        (await GetStoredAsync(DocumentQuery.All.WithIds(id.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    /// <summary>
    /// Stores the type for the tenant; a type with id 0 is created and given the next free id.
    /// </summary>
    public Task<LeaveType> SaveAsync(LeaveType leaveType, CancellationToken cancellationToken = default)
    {
        leaveType = leaveType with { TenantUserId = tenantAccessor.Tenant.UserId };
        return SaveAsync(leaveType, id => leaveType with { Id = id }, cancellationToken);
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        if (await GetAsync(id, cancellationToken).ConfigureAwait(false) != null)
        {
            await DeleteAsync(DocumentQuery.All.WithIds(id.ToString()), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        var ids = (await GetStoredAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).Select(t => t.Id.ToString()).ToArray();
        await DeleteAsync(DocumentQuery.All.WithIds(ids), cancellationToken).ConfigureAwait(false);
    }

    private async Task<LeaveType[]> GetStoredAsync(DocumentQuery query, CancellationToken cancellationToken) =>
        (await GetAsync(query, cancellationToken).ConfigureAwait(false)).Where(t => t.TenantUserId == tenantAccessor.Tenant.UserId).ToArray();
}
