namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Leave of absence. Only what the user service calls is here; until the leave issue stores leaves,
/// no user has any.
/// </summary>
public class LeaveService
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// The leave types. Only what the user service calls is here; until the leave issue stores them
/// there are none.
/// </summary>
public class LeaveTypeDatabase
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
