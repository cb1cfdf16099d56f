namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The annual leave allowances. Only what the user service calls is here; until the leave issue
/// stores them there are none.
/// </summary>
public class AnnualLeaveDatabase
{
    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult<AnnualLeave[]>([]);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => Task.CompletedTask;
}

public record AnnualLeave(int Id, int OwnerUserId);
