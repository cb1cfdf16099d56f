/*
 * Works out, for each requested user and year, how many annual leave days remain by setting stored
 * allowances against taken leave intervals. Both public overloads feed one private async iterator.
 * The first loads leaves from the leave service. The second uses the caller's leaves, filtered
 * through OnlyApproved, plus extra new intervals. The iterator yields one result per user and
 * year, and results keep coming even when no allowance is stored.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

public class AnnualLeaveReader
{
    private readonly AnnualLeaveDatabase _annualLeaveDaysDatabase;
    private readonly LeaveService _leaveService;
    private readonly Controllers.WebSite.Reports.Analytics.RangeServiceProvider _rangeServiceProvider;
    private readonly Shared.AppSettings.GlobalAppSettings _appSettings;

    public AnnualLeaveReader(
        AnnualLeaveDatabase annualLeaveDaysDatabase,
        LeaveService leaveService,
        Controllers.WebSite.Reports.Analytics.RangeServiceProvider rangeServiceProvider,
        Shared.AppSettings.GlobalAppSettings appSettings)
    {
        _annualLeaveDaysDatabase = annualLeaveDaysDatabase;
        _leaveService = leaveService;
        _rangeServiceProvider = rangeServiceProvider;
        _appSettings = appSettings;
    }
    
    public IAsyncEnumerable<AnnualLeaveRemaining> GetAnnualLeaveRemainingAsync(int fromYear, int toYear, IEnumerable<int> userIds,
        CancellationToken cancellationToken = default)
    {
        // A null leave set makes the iterator query stored annual leaves itself.
        return DoGetAnnualLeaveRemainingAsync(fromYear, toYear, userIds, leaves: null, cancellationToken);
    }

    public IAsyncEnumerable<AnnualLeaveRemaining> GetAnnualLeaveRemainingAsync(int fromYear, int toYear, IEnumerable<int> userIds,
        IEnumerable<Leave> annualLeaves, IEnumerable<UserLeaveInterval> newLeaves, CancellationToken cancellationToken = default)
    {
        // The approval-required setting is passed as a callback that reads a settings snapshot;
        // newLeaves are appended after the converted leaves.
        var leaves = annualLeaves.OnlyApproved(true, () => _appSettings.GetSnapshot().GetLeaveApprovalRequired())
            .Select(a => new UserLeaveInterval(a.UserId, a.From, a.To))
            .Concat(newLeaves);
        return DoGetAnnualLeaveRemainingAsync(fromYear, toYear, userIds, leaves, cancellationToken);
    }
    
    private async IAsyncEnumerable<AnnualLeaveRemaining> DoGetAnnualLeaveRemainingAsync(int fromYear, int toYear, IEnumerable<int> userIds,
        IEnumerable<UserLeaveInterval>? leaves, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The set drops duplicate ids, so each user produces results only once.
        var userIdSet = 
            new HashSet<int>(userIds);
        // ToDictionary throws if two rows share a user and year, so the stored allowances must be
        // unique per pair.
        var allowedDaysPerUserAndYear =
            (await _annualLeaveDaysDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => userIdSet.Contains(a.UserId) &&
                        a.Year >= fromYear &&
                        a.Year <= toYear)
            .ToDictionary(a => (a.UserId, a.Year));

        if (leaves is null)
        {
            // Only users with an allowance row in the range are queried, so other users are
            // counted with no taken leave.
            var userIdsWithAllowance = allowedDaysPerUserAndYear.Keys
                .Select(a => a.Item1)
                .Distinct()
                .ToArray();
            // Covers 1 January of fromYear through 31 December of toYear, excluding rejected
            // leaves.
            var query = new LeaveQuery(userIdsWithAllowance, new(fromYear, 1, 1), new(toYear, 12, 31), excludeRejected: true);
            var dbLeaves = await _leaveService.GetAnnualLeavesAsync(query, cancellationToken).ConfigureAwait(false);
            leaves = dbLeaves
                .Select(a => new UserLeaveInterval(a.UserId, a.From, a.To));
        }

        var takenIntervalsPerUser = leaves
            .GroupBy(a => a.UserId)
            .ToDictionary(a => a.Key,
                a => a.Select(c => Interval.Create(c.From, c.To)).ToArray());

        // Work-free and additional work days are handed to AnnualLeaveTaken.Create for counting
        // the days taken.
        var range = _rangeServiceProvider.Create();
        var workFreeDays = range.WorkFreeDays;
        var additionalWorkDays = range.AdditionalWorkDays;

        foreach (var userId in userIdSet)
        {
            var takenIntervals = takenIntervalsPerUser
                .GetValueOrDefault(userId) ?? Array.Empty<Interval<DateOnly>>();
            
            foreach (var year in ArrayExtensions.Through(fromYear, toYear))
            {
                // A missing allowance is null, which counts as zero days and no carry-over.
                var allowance = allowedDaysPerUserAndYear.GetValueOrDefault((userId, year));

                var taken = AnnualLeaveTaken.Create(
                    year,
                    allowance?.CarryOver?.Days ?? 0,
                    allowance?.CarryOver?.ExpirationDate,
                    takenIntervals, workFreeDays, additionalWorkDays);

                // An allowance of 25 with 7 taken leaves 18. Carry-over stays null without a
                // carry-over, because nullable arithmetic keeps the null; 5 carried and 3 used
                // gives 2.
                yield return new AnnualLeaveRemaining(UserId: userId, Year: year,
                    TotalDaysRemaining: (allowance?.Days ?? 0) - taken.Days,
                    CarryOverDaysRemaining: allowance?.CarryOver?.Days - taken.CarryOverDays,
                    CarryOverExpirationDate: allowance?.CarryOver?.ExpirationDate);
            }
        }
    }
}
