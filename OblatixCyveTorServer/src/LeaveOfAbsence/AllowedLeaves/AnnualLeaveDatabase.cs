using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The annual leave allowances, one document each.
/// </summary>
public class AnnualLeaveDatabase(SqlCoreDocumentDatabase database) : DocumentStore<AnnualLeave>(database, "AnnualLeave", a => a.Id)
{
    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => GetAsync(DocumentQuery.All, cancellationToken);

    public async Task<AnnualLeave?> GetAsync(int id, CancellationToken cancellationToken) =>
        (await GetAsync(DocumentQuery.All.WithIds(id.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    /// <summary>
    /// Stores the allowance; one with id 0 is created and given the next free id.
    /// </summary>
    public Task<AnnualLeave> SaveAsync(AnnualLeave annualLeave) => SaveAsync(annualLeave, id => annualLeave with { Id = id }, CancellationToken.None);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => DeleteAsync(DocumentQuery.All.WithIds(id.ToString()), cancellationToken);
}

/// <summary>
/// The days of annual leave a user has for a year, with the days carried over from the year before.
/// </summary>
public record AnnualLeave(int Id, int UserId, int Year, int Days, AnnualLeaveCarryOver? CarryOver)
{
    public static AnnualLeave CreateNew(int userId, int year, int days, AnnualLeaveCarryOver? carryOver) => new(0, userId, year, days, carryOver);
}

/// <summary>
/// Carried-over days count only for leave taken on or before the expiration date.
/// </summary>
public record AnnualLeaveCarryOver(int Days, DateOnly ExpirationDate);

public static class AnnualLeaveSettingsExtensions
{
    private const string AllowanceEnabledKey = "annualLeave.allowanceEnabled";

    public static bool GetAnnualLeaveAllowanceEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>(AllowanceEnabledKey);

    public static void SetAnnualLeaveAllowanceEnabled(this IGlobalAppSettingsUpdater updater, bool? enabled) =>
        updater.Update(AllowanceEnabledKey, enabled, UpdateOptions.RemoveIfNull);
}
