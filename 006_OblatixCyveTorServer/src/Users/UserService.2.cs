using Autofac;
using Oblatix.CyveTor.Server.PersiaAi;
using Oblatix.CyveTor.Server.ServerLog;
using Oblatix.CyveTor.Shared.Users;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Deactivates a user account on the server.
    /// Deactivated users are not able to log in or process any data. However, their data is kept on the server.
    /// To revert a deactivation, simply call <see cref="ActivateAsync"/>.
    /// </summary>
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // The directory sync runs and can save before the early return, so a user who is already
        // deactivated can still get a new name or kind. On anything other than Windows this call
        // throws before any deactivation is done.
        await this.UpdateNameFromActiveDirectoryAsync(serverUser, cancellationToken).ConfigureAwait(false);
        var userRespository = this.ScopedCyveTorUnitOfWork.UserRepository;

        if (serverUser.IsDeactivated)
            return serverUser;

        // This disposable is disposed on every deactivation that gets past the early return, not
        // just the first one for a given user.
        if (this.FreeLicenseAtaDisposable != null)
            this.FreeLicenseAtaDisposable.Dispose();

        // Setting the flag keeps the user's data. Only the flag and the timestamp change, and both
        // are written by the single save that follows.
        serverUser.IsDeactivated = true;
        serverUser.DeactivatedOn = this.CurrentTime;

        await userRespository.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    /// <inheritdoc />
    public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        UsernameFormatter.AdjustCase(cyveTorUser);

        var serverUser = cyveTorUser.ToServerUser();
        var userRespository = this.ScopedCyveTorUnitOfWork.UserRepository;

        // An empty hash means the password is already cleared, so the method returns without
        // saving. Only the empty string is checked here, so a null hash gets past this line and is
        // set to empty.
        if (serverUser.HashedPassword == "")
            return serverUser;

        serverUser.HashedPassword = "";

        await userRespository.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    /// <inheritdoc />
    public async Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        UsernameFormatter.AdjustCase(cyveTorUser);

        var serverUser = cyveTorUser.ToServerUser();
        var userRespository = this.ScopedCyveTorUnitOfWork.UserRepository;

        // Users with a null or empty hash have no password to reset, so a new password is
        // generated only for users who already have one.
        if (string.IsNullOrEmpty(serverUser.HashedPassword))
            return serverUser;

        // The rebuilt user keeps every secret and the token and replaces only the password. Update
        // then takes the new value from this object.
        cyveTorUser = new CyveTorUser(cyveTorUser.Username, cyveTorUser.DisplayName, new PasswordRules().GeneratePassword(), cyveTorUser.Token, cyveTorUser.CookieSecret, cyveTorUser.LockSecret, cyveTorUser.PasswordResetSecret);
        serverUser.Update(cyveTorUser);

        await userRespository.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    /// <inheritdoc />
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var totalActiveUsers = (await this.ScopedCyveTorUnitOfWork.UserRepository.GetTotalActiveUsersAsync(cancellationToken).ConfigureAwait(false)).Count();

        // Any active-user count up to and including the limit passes, because one extra seat is
        // allowed for the admin. With a limit of 5, a count of 5 returns true and a count of 6
        // returns false.
        return totalActiveUsers < this.EffectiveUserLimit + 1; // We want to count only free users, so we add one for the admin
    }

    /// <inheritdoc />
    public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        var userRespository = this.ScopedCyveTorUnitOfWork.UserRepository;

        var serverUser = cyveTorUser.ToServerUser();
        // The value read from PasswordResetSecret is recorded on the reset entry as its address.
        // The entry is added before the save, so both are committed together.
        var ipAddress = cyveTorUser.PasswordResetSecret;

        this.AddPasswordReset(serverUser.Id, ipAddress, "HardPasswordReset");

        await userRespository.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    /// <summary>
    /// Changes a user's email on the server.
    /// </summary>
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        var userRepository = this.ScopedCyveTorUnitOfWork.UserRepository;
        // No check is made on the returned user or on the e-mail value. Whatever comes back is
        // assigned and saved as it stands.
        var serverUser = await userRepository.GetServerUserAsync(userId, cancellationToken).ConfigureAwait(false);
            
        serverUser.Email = email;
        await userRepository.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes all password resets which are older than the expiration time.
    /// </summary>
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        var passwordResetRepository = this.ScopedCyveTorUnitOfWork.PasswordResetRepository;
        await passwordResetRepository.RemoveAllExpiredPasswordResetsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores information about the last error that was encountered in the email client so that admin is able to quickly
    /// check it and resolve any problems found.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        var userRespository = this.ScopedCyveTorUnitOfWork.UserRepository;

        var serverUser = await userRespository.GetServerUserAsync(userId, cancellationToken).ConfigureAwait(false);
        // A null value is stored as it is, which leaves the user with no recorded mail error.
        serverUser.MailError = mailError;

        await userRespository.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a user source.
    /// </summary>
    /// <remarks>
    /// Call this function only when you want to create a new user, not update an existing one.
    /// </remarks>
    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        return new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <summary>
    /// Updates a username and display name of a user from AD if has changed, and marks him as AD user if not yet.
    /// </summary>
    /// <param name="user">The user to be updated.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <remarks>
    /// Currently it is marked as windows only. It works on non-windows but will crash when windows-only method
    /// <see cref="WindowsIdentity.GetCurrent()"/> is called. Therefore we throw it into new function and filters it out
    /// before running that function.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // check that can run the code
        if (OperatingSystem.IsWindows() == false)
            throw new PlatformNotSupportedException("This method can only be called on Windows.");

        // Users who are already of the Ldap kind are never looked up again, so later changes in
        // the directory do not reach them through this method.
        if (user.UserKindId == UserKind.Ldap)
            return; // user is already kind of AD user, nothing to do

        // check if is possible to get server user name
        if (this.TryGetServerUserIdentityName(out var serverUserIdentityName, out var logMessage) == false)
        {
            // Failing to get the identity only logs a warning. The user is left unchanged and
            // nothing is saved.
            this.ServerLog.Warning(nameof(UserService), logMessage);
            return; // am not able to get server user name, stop processing
        }

        // try to set user kind and update display name
        if (this.TryGetUserDataFromAdBySid(user.Sid, out var actualUsername, out var actualDisplayName, out var errorMessage) == false)
        {
            this.ServerLog.Warning(nameof(UserService), errorMessage);
            return; // data from active directory can not be retrieved, stop processing
        }

        // Username and display name are always replaced with the directory values when they
        // differ, and the kind is set to Ldap afterwards. All three are written by one save.
        if (user.Username != actualUsername)
            user.Username = actualUsername;

        if (user.DisplayName != actualDisplayName)
            user.DisplayName = actualDisplayName;

        user.UserKindId = UserKind.Ldap;

        await this.ScopedCyveTorUnitOfWork.UserRepository.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes all the user references throughout UserService.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await this.BackupService.RemoveBackupForUserAsync(user.Id, cancellationToken).ConfigureAwait(false);
        await this.DeleteLockAttemptsForUserAsync(user.Id, cancellationToken).ConfigureAwait(false);

        // The audit module is resolved from the lifetime scope on each call. Audits are keyed by
        // username rather than id, so this step has to run while the user's current username is
        // still known.
        var auditModule = this.LifetimeScope.Resolve<IAuditModule>();
        if (auditModule.IsEnabled)
            await auditModule.DeleteUserAuditsAsync(user.Username, cancellationToken).ConfigureAwait(false);

        await this.DeletePasswordResetRequestsAsync(user, cancellationToken).ConfigureAwait(false);

        // Postage stamps are deleted without awaiting or saving. The guard throws if the
        // repository is null.
        Guard.Against.Null(this.ScopedCyveTorUnitOfWork.PostageStampRepository).DeleteAllByUser(user.Id);

        // aggregated profile for user is reset only for appropriate users
        if ((user.IsMemberCollectingOnly() == false) || (user.IsMemberVisualizationOnly() == false))
        {
            await this.ScopedCyveTorUnitOfWork.AggregatedProfileRepository!.ResetUserProfileAsync(user.Id, cancellationToken).ConfigureAwait(false);
        }

        if (this.CalendarSyncModule.IsEnabled)
            await this.CalendarSyncModule.DeleteCalendarSyncDataForUserAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        // When the approved-tags repository is present, the current user is loaded so the tag
        // check can be made. That user is allowed to read approved tags outright if it is the
        // all-members entry.
        if (this.ScopedCyveTorUnitOfWork.ApprovedTagsContainerRepository != null)
        {
            var currentUserOrGroup = await this.ScopedCyveTorUnitOfWork.UserRepository.GetServerUserAsync(currentUserId, cancellationToken)
                .ConfigureAwait(false);

            var canReadApprovedTags = currentUserOrGroup.IsAllMemberUsername()
                ? true
                : await this.ScopedCyveTorUnitOfWork.ApprovedTagsContainerRepository.CanReadAnyApprovedTagsAsync(currentUserId, cancellationToken)
                    .ConfigureAwait(false);

            // Adding to the dictionary throws on a duplicate user id, and the ToDictionary branch
            // below does the same.
            var dict = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();

            foreach (var u in users)
                dict.Add(u.Id, this.GetAllowedOperations(u.Id, currentUserId, canReadApprovedTags));

            return dict;
        }

        return users.ToDictionary(u => u.Id, u => this.GetAllowedOperations(u.Id, currentUserId));
    }

    /// <inheritdoc />
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var allowedOperations = await this.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
        // Only one user is passed in, so the dictionary always holds an entry for that user's id.
        return allowedOperations[user.Id].Contains(serverUserOperation);
    }

    /// <summary>
    /// Deletes all custom work time settings for a user.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var calendarRepository = this.ScopedCyveTorUnitOfWork.CalendarRepository!;
        await calendarRepository.DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes all user timelines for given user.
    /// </summary>
    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // This cast throws if the timeline repository is any other type than
        // PersiaTimelineRepository.
        var timelineRepository = (PersiaTimelineRepository)this.ScopedCyveTorUnitOfWork.TimelineRepository;
        await timelineRepository.RemoveUserTimelinesHardAndSignalAsync(userId, cancellationToken).ConfigureAwait(false);
    }
}
