using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave;

/// <summary>
/// The tenant's leave types and the leave approval setting, as the leave type controller uses them.
/// </summary>
public class LeaveTypeControllerService(LeaveTypeDatabase leaveTypeDatabase, GlobalAppSettings appSettings, IMultitenancySettings multitenancySettings)
{
    public async Task<LeaveTypeModel> GetLeaveTypeAsync(int id, CancellationToken cancellationToken)
    {
        // Loads every type and picks one by id. An unknown id throws NotFoundException, and two
        // types with the same id make SingleOrDefault throw.
        var leaveType = (await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.Id == id);
        return LeaveTypeModel.Create(leaveType ?? throw new NotFoundException($"Leave type {id} not found"));
    }

    public Task CreateLeaveTypeAsync(string name, string color) => leaveTypeDatabase.SaveAsync(new LeaveType(0, name, color));

    public async Task UpdateLeaveTypeAsync(int id, string name, string color)
    {
        var leaveType = await leaveTypeDatabase.GetAsync(id).ConfigureAwait(false) ?? throw new NotFoundException($"Leave type {id} not found");
        // Only the name and color change; the with-copy keeps all other fields.
        await leaveTypeDatabase.SaveAsync(leaveType with { Name = name, Color = color }).ConfigureAwait(false);
    }

    public Task DeleteLeaveTypeAsync(int id, CancellationToken cancellationToken) => leaveTypeDatabase.DeleteAsync(id, cancellationToken);

    /// <summary>
    /// Stored for the tenant with multitenancy, else for everyone.
    /// </summary>
    public async Task SetLeaveApprovalRequiredAsync(bool approvalRequired)
    {
        // The updater's scope decides where the flag is stored; nothing is written until
        // CommitAsync.
        using var updater = multitenancySettings.Enabled
            ? await appSettings.GetUpdaterAsync().ConfigureAwait(false)
            : await appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        updater.SetLeaveApprovalRequired(approvalRequired);
        await updater.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The built-in types first, then by name.
    /// </summary>
    public async Task<LeaveTypeModel[]> GetOrderedLeaveTypesAsync(CancellationToken cancellationToken) =>
        (await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
        .OrderBy(t => t.IsEditable)
        .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
        .Select(LeaveTypeModel.Create)
        .ToArray();
}
