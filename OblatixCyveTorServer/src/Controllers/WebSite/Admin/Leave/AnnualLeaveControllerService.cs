/*
 * Serves the admin annual-leave screens. It reads annual leave records from AnnualLeaveDatabase,
 * joins each one with its user from IUserDatabase, and maps them to AnnualLeaveModel results.
 * Writes go the other way: edits and bulk saves build AnnualLeave records and hand them to
 * SaveAsync, attaching a carry-over only when both its days and its expiry are supplied.
 * Remaining-day figures come from AnnualLeaveReader. The annual-leave allowance switch is written
 * through an app-settings updater after an EditLeave authorization check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave;

public class AnnualLeaveControllerService
{
    private readonly AnnualLeaveDatabase _annualLeaveDaysDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly AnnualLeaveReader _annualLeaveReader;

    public AnnualLeaveControllerService(
        AnnualLeaveDatabase annualLeaveDaysDatabase,
        IUserDatabase userDatabase,
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings,
        AnnualLeaveReader annualLeaveReader
    )
    {
        _annualLeaveDaysDatabase = annualLeaveDaysDatabase;
        _userDatabase = userDatabase;
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _annualLeaveReader = annualLeaveReader;
    }

    /// <summary>
    /// Loads every annual leave, then fetches all their users in one call using the distinct user
    /// ids, indexed by UserId. Each leave's user must be among those returned, because the
    /// dictionary indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    public async Task<AnnualLeaveModel[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var allAnnualLeaves = await _annualLeaveDaysDatabase.GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        var userIds = allAnnualLeaves.Select(x => x.UserId)
            .Distinct()
            .ToArray();

        // ToDictionary throws if the user database returns the same UserId twice.
        var users = (await _userDatabase.GetUsersAsync(cancellationToken, userIds)
            .ConfigureAwait(false)).ToDictionary(x => x.UserId);


        return allAnnualLeaves.Select(x =>
        {
            var user = users[x.UserId];

            // A leave without a carry-over yields null for both the carry-over expiration and the
            // carry-over days.
            return new AnnualLeaveModel(
                x.Id,
                x.Year,
                new UserModel(
                    user.UserId,
                    user.Username,
                    user.DisplayName
                ),
                x.Days,
                x.CarryOver?.ExpirationDate,
                x.CarryOver?.Days
            );
        }).ToArray();
    }
    
    /// <summary>
    /// Returns null when the leave id is unknown and also when its user is not found, so callers
    /// cannot tell the two cases apart. SingleOrDefault throws if more than one user comes back for
    /// the id.
    /// </summary>
    public async Task<AnnualLeaveModel?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        var annualLeave = await _annualLeaveDaysDatabase.GetAsync(id, cancellationToken)
            .ConfigureAwait(false);
        
        if (annualLeave == null)
        {
            return null;
        }

        var user = (await _userDatabase.GetUsersAsync(cancellationToken, annualLeave.UserId)
            .ConfigureAwait(false)).SingleOrDefault();

        if (user == null)
        {
            return null;
        }

        return new AnnualLeaveModel(
            annualLeave.Id,
            annualLeave.Year,
            new UserModel(
                user.UserId,
                user.Username,
                user.DisplayName
            ),
            annualLeave.Days,
            annualLeave.CarryOver?.ExpirationDate,
            annualLeave.CarryOver?.Days
        );
    }

    public async Task<AnnualLeaveModel[]> GetAllForYearAsync(int year, CancellationToken cancellationToken = default)
    {
        var all = await _annualLeaveDaysDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Filtering by year happens in memory, after every record has been loaded.
        var allAnnualLeaves = all.Where(al => al.Year == year).ToArray();

        var userIds = allAnnualLeaves.Select(x => x.UserId)
            .Distinct()
            .ToArray();

        var users = (await _userDatabase.GetUsersAsync(cancellationToken, userIds)
            .ConfigureAwait(false)).ToDictionary(x => x.UserId);


        return allAnnualLeaves.Select(x =>
        {
            var user = users[x.UserId];

            return new AnnualLeaveModel(
                x.Id,
                x.Year,
                new UserModel(
                    user.UserId,
                    user.Username,
                    user.DisplayName
                ),
                x.Days,
                x.CarryOver?.ExpirationDate,
                x.CarryOver?.Days
            );
        }).ToArray();
    }
    
    /// <summary>
    /// Updates the record with the given id, or creates a new one when id is null. An id that
    /// matches no record throws InvalidOperationException rather than creating one.
    /// </summary>
    public async Task EditAsync(
        int? id,
        int userId,
        int year,
        int numberOfDays,
        int? carryOverDays,
        DateOnly? carryOverExp,
        CancellationToken cancellationToken = default
    )
    {
        // A carry-over is kept only when both carryOverDays and carryOverExp are set. Editing with
        // just one of them set assigns null and so clears any existing carry-over.
        var carryOver = CreateCarryOver(carryOverDays, carryOverExp);
        
        AnnualLeave annualLeave;

        if (id.HasValue)
        {
            var existingAnnualLeave = await _annualLeaveDaysDatabase.GetAsync(id.Value, cancellationToken)
                .ConfigureAwait(false);
            annualLeave = existingAnnualLeave ?? throw new InvalidOperationException($"Annual leave with id {id} not found");

            // The with expression copies the stored record, keeping its Id and other properties,
            // and replaces only user, year, days and carry-over.
            annualLeave = annualLeave with {
                UserId = userId,
                Year = year,
                Days = numberOfDays,
                CarryOver = carryOver
            };
        }
        else
        {
            annualLeave = AnnualLeave.CreateNew(userId, year, numberOfDays, carryOver);
        }

        await _annualLeaveDaysDatabase.SaveAsync(annualLeave).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a new record for dto.Year for each listed user, and every carry-over shares
    /// dto.CarryOverExpDate. Users with fewer than one day, such as 0, are skipped and get no
    /// record.
    /// </summary>
    public async Task SaveAllAsync(SaveAnnualLeaveModel dto)
    {
        foreach (var user in dto.Users)
        {
            if (user.NumberOfDays >= 1.0)
            {
                AnnualLeaveCarryOver? carryOver = CreateCarryOver(user.CarryOverDays, dto.CarryOverExpDate);
				
                var annualLeave = AnnualLeave.CreateNew(user.UserId, dto.Year, user.NumberOfDays, carryOver);
                await _annualLeaveDaysDatabase.SaveAsync(annualLeave).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Looks up what remained of the previous year: a CurrentYear of N passes N-1 as both year
    /// arguments to the reader and tags every result with N-1.
    /// </summary>
    public async Task<GetUserRemainingAnnualLeaveForYearModel[]> GetRemainingForPreviousYearAsync(GetRemainingAnnualLeavePreviousYearModel model, CancellationToken cancellationToken = default)
    {
        var year = model.CurrentYear - 1;
        
        return await _annualLeaveReader.GetAnnualLeaveRemainingAsync(year, year, model.UserIds, cancellationToken)
            .Select(r => new GetUserRemainingAnnualLeaveForYearModel(year, r.UserId, r.TotalDaysRemaining))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }
    
    /// <summary>
    /// Returns the user ids that have a record for the year. No Distinct is applied, so a user with
    /// two records for that year appears twice.
    /// </summary>
    public async Task<int[]> GetUsersWithDefinedAnnualLeaveForYear(int year, CancellationToken cancellationToken = default)
    {
        var allAnnualLeaves = await _annualLeaveDaysDatabase.GetAllAsync(cancellationToken);

        return allAnnualLeaves.Where(x => x.Year == year)
            .Select(u => u.UserId)
            .ToArray();
    }

    public async Task SaveAnnualLeaveSettingsAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Authorization is asserted before any updater is obtained. With multitenancy enabled the
        // tenant-scoped updater is used, otherwise the global-scope one.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);
        
        // Get an updater to modify app settings
        var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Only true is stored as a value; false is written as null, so disabling clears the
            // setting instead of storing false.
            updater.SetAnnualLeaveAllowanceEnabled(enabled ? enabled : null);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Disposing in finally releases the updater even when setting or committing throws.
            updater.Dispose();
        }
    }

    /// <summary>
    /// Returns a carry-over only when both values are present. For example, 5 days with no
    /// expiration, or an expiration with no days, gives null.
    /// </summary>
    static AnnualLeaveCarryOver? CreateCarryOver(int? days, DateOnly? expirationDate)
    {
        if (days.HasValue && expirationDate.HasValue)
        {
            return new AnnualLeaveCarryOver(days.Value, expirationDate.Value);   
        }
        return null;
    }
}
