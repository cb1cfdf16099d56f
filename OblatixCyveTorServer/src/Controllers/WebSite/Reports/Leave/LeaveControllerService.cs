using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;

public class LeaveControllerService(LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IUserDatabase userDatabase)
{
    /// <summary>
    /// The user's leaves that touch the calendar year, of the types the tenant has.
    /// </summary>
    public async Task<LeaveWithUserAndDateTimeModel[]> GetLeavesForYearForCurrentUserAsync(int year, int userId, CancellationToken cancellationToken)
    {
        // Throws UserNotFoundException when the user does not exist.
        var user = await userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false) ?? throw new UserNotFoundException();
        // Leaves whose type is not in this list are dropped below.
        var types = (await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.Id);
        // The range runs from 1 January to 31 December inclusive.
        var leaves = await leaveService.GetAsync(new LeaveQuery([userId], new(year, 1, 1), new(year, 12, 31)), cancellationToken).ConfigureAwait(false);
        return leaves.Where(l => types.ContainsKey(l.LeaveTypeId))
            .Select(l => new LeaveWithUserAndDateTimeModel(l.Id, new LeaveUserModel(user.UserId, user.DisplayName), LeaveTypeModel.Create(types[l.LeaveTypeId]),
                l.From.ToDateTime(TimeOnly.MinValue), l.To.ToDateTime(TimeOnly.MinValue), l.Approved))
            .ToArray();
    }
}
