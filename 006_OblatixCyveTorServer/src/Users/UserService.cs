using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Productivity.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory)
        {
            _userDatabase = userDatabase;
            _tokenGenerator = tokenGenerator;
            _passwordHasher = passwordHasher;
            _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _teamDatabase = teamDatabase;
            _logger = logger;
            _notificationService = notificationService;
            _timelineService = timelineService;
            _leaveService = leaveService;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _globalAppSettings = globalAppSettings;
            _serverRoleDatabase = serverRoleDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _windowsUserFinder = windowsUserFinder;
            _leaveTypeDatabase = leaveTypeDatabase;
        }

        /// <summary>
        /// Deletes a user and every piece of data attached to them, then clears cached contexts and
        /// sends a notification.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            var user = await _userDatabase.GetAsync(userId, cancellationToken);
            // A missing user ends here with the not-found path, so the steps below always have a
            // user.
            if (user == null)
                DieUserNotFound(new GetOrCreateUserResult.UserNotFound(userId));
            // The count of cancelled leaves is kept for the notification sent at the end.
            var numberOfDeletedLeaves = await _leaveService.CancelLeavesForUserAsync(userId, DateTime.UtcNow, cancellationToken);
            await _timelineService.DeleteUserTimelinesAsync(userId, DateTime.Now, cancellationToken);
            await _globalAppSettings.DeleteUserSettingsAsync(userId, cancellationToken);
            await _serverRoleDatabase.RemoveServerRoleAssignmentsAsync(userId, cancellationToken);
            await _teamDatabase.DeleteUserInstancesAsync(userId, cancellationToken);
            await _tagCombinationListDatabase.DeleteUserTagCombinationListsAsync(userId, cancellationToken);
            await _leaveTypeDatabase.DeleteUserAsync(userId, cancellationToken);
            await _annualLeaveDatabase.ClearBalancesAsync(userId, cancellationToken);
            // The user row is removed only after all dependent data, so no step above runs against
            // a user that no longer exists.
            await _userDatabase.DeleteAsync(userId, cancellationToken);
            await DestroyCacheAsync(cancellationToken);
            // Username and display name come from the record loaded before deletion, because the
            // user row is gone by now.
            await NotifyUserDeletedAsync(user.Username, user.DisplayName, numberOfDeletedLeaves, cancellationToken);
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            await _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            // One directory reader is shared by all users in the loop and disposed asynchronously
            // afterwards.
            await using var activeDirectoryReader = _windowsUserFinder.CreateUserPropertyReader(_multitenancySettings);
            await foreach (var user in users.ToAsyncEnumerable())
            {
                var userSearchResult = await activeDirectoryReader.TrySearchUserAsync(user.Username, cancellationToken);
                // Only a successful search that returns a display name updates the database; other
                // users keep their current name.
                if (userSearchResult is UserSearchResult.Success userDataFromActiveDirectory && userDataFromActiveDirectory.Data.DisplayName is { } displayName)
                {
                    await _userDatabase.UpdateUserDisplayNameAsync(user.Id, displayName, cancellationToken);
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            // Load all users once; the same list is both the source of duplicate groups and the
            // base for collision checks in every group.
            var users = (await _userDatabase.GetUsersAsync(cancellationToken)).ToList();
            // Holds the known usernames plus names assigned so far in the current group, so a new
            // name cannot collide with an existing user or an earlier rename.
            var workingUsers = users.ToList();
            // Only users not created natively are considered, and names are compared
            // case-insensitively, so "Ann" and "ann" count as duplicates.
            var duplicateUsernameGroups = users
                    .Where(u => u.SourceType != ServerUserSource.CyveTor)
                    .GroupBy(u => u.Username, StringComparer.CurrentCultureIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .ToList();
            // With no duplicates, no directory reader is opened and the cache is left intact.
            if (duplicateUsernameGroups.Count == 0)
                return;
            await using var activeDirectoryReader = _windowsUserFinder.CreateUserPropertyReader(_multitenancySettings);
            foreach (var usernameGroup in duplicateUsernameGroups)
            {
                // Reset to the full user list per group; renames from earlier groups are not
                // carried over into later collision checks.
                workingUsers.Clear();
                workingUsers.AddRange(users);
                var usernameCounter = 0;
                // All but the last user in each group are renamed, so one user keeps the original
                // name. In a group of three, two are renamed and counters 1 and 2 are used.
                foreach (var user in usernameGroup.Take(usernameGroup.Count() - 1))
                {
                    usernameCounter++;
                    var searchResult = await activeDirectoryReader.TrySearchUserAsync(user.Username, cancellationToken);
                    string? newUsername = null;
                    // Prefer username plus "_" and the directory domain, e.g. "ann" in domain "X"
                    // becomes "ann_X", but only if no working user already has that name.
                    if (searchResult is UserSearchResult.Success data && data.Data.Domain is {} userNameDomain)
                    {
                        var modifiedUsername = user.Username + "_" + userNameDomain;
                        if (workingUsers.All(u => !u.Username.Equals(modifiedUsername, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            newUsername = modifiedUsername;
                        }
                    }
                    // Fallback when the directory gives no domain or the domain name is taken:
                    // "ann" renamed second in its group becomes "ann#2".
                    newUsername ??= user.Username + '#' + usernameCounter;
                    // Record the new name so later users in the same group cannot be given it.
                    workingUsers.Add(user with { Username = newUsername });
                    await _userDatabase.ChangeUsernameAsync(user.Id, newUsername, cancellationToken);
                }
            }
            // Cached user contexts may still hold old usernames, so the cache is cleared once
            // after all renames.
            await DestroyCacheAsync(cancellationToken);
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            // userSources is enumerated again for every index through Skip, so it must give the
            // same order and count each time.
            var result = new ServerUser[userSources.Count()];
            for (var i = 0; i < result.Length; i++)
            {
                var source = userSources.Skip(i).First();
                var getOrCreateResult = await GetUserResultAsync(source, cancellationToken);
                // Any result other than a success with a user, including ambiguous settings, leads
                // to creating the user.
                if (getOrCreateResult is not GetOrCreateUserResult.Success { ServerUser: { } user })
                {
                    user = await CreateUserAsync(source, cancellationToken);
                }
                result[i] = user;
            }
            return result;
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            var result = await GetUserResultAsync(userSource, cancellationToken);
            // Ambiguous settings are returned as is rather than causing a new user to be created.
            if (result is GetOrCreateUserResult.AmbiguousSettings)
                return result;
            return result is GetOrCreateUserResult.Success
                ? result
                : await GetOrCreateAsync(
                    userSource: userSource,
                    canBeAutoSynced: false,
                    causeIfNew: NewUserCause.LegacyImplicitCreationWhenLoggingInToCore,
                    serverMultitenancyDomainFromTokenExchange: null,
                    cancellationToken);
        }

        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            var user = await GetUserResultAsync(userSource, cancellationToken);
            // Ambiguous settings give null here, the same as a user who was not found.
            return user is GetOrCreateUserResult.AmbiguousSettings ? null : user.ServerUser;

        }

        public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
        {
            // Native Windows users are created directly in the database and then get their names
            // from the directory, without the multitenancy domain from a token exchange.
            if (cyveTorUser.SourceType == ServerUserSource.CyveTorNativeWindows)
            {
                var user = await _userDatabase.GetOrCreateAsync(
                    userSource: cyveTorUser,
                    canBeAutoSynced: false,
                    causeIfNew: NewUserCause.LegacyImplicitCreationWhenLoggingInToCore,
                    cancellationToken);

                // The scope carries the caller's multitenancy domain flag, which the stored record
                // may not have.
                var userContext = user with {BelongsToServerMultitenancyDomain = cyveTorUser.BelongsToServerMultitenancyDomain};
                using (_userContextScopeFactory.CreateScopeWithUserContext(userContext))
                {
                    // Directory lookups are only possible on Windows; on other platforms the user
                    // is returned without a name refresh.
                    if (OperatingSystem.IsWindows())
                    {
                        var userDataFromActiveDirectory = await _windowsUserFinder.CreateUserPropertyReader(_multitenancySettings).
                        TrySearchUserAsync(cyveTorUser.Username, cancellationToken);
                        
                        if (userDataFromActiveDirectory is UserSearchResult.Success)
                           await UpdateNamesFromActiveDirectoryAsync([user], cancellationToken);
                    }

                    return user;
                }
            }

            var autoCreateResult = await GetOrCreateAsync(
                userSource: cyveTorUser,
                canBeAutoSynced: false,
                causeIfNew: NewUserCause.LegacyImplicitCreationWhenLoggingInToCore,
                serverMultitenancyDomainFromTokenExchange: null,
                cancellationToken);
            // Any result other than a success with a user ends through the not-found path, so the
            // return value is never null.
            if (autoCreateResult is not GetOrCreateUserResult.Success {ServerUser:{} autoCreatedUser})
                DieUserNotFound(autoCreateResult);
            return autoCreatedUser;
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // Unlocking resets the failure count to zero and clears the lockout end time.
            var result = await UpdateUserAsync(user, authenticationFailureCount: 0, lockoutUntilUtc: null, cancellationToken);
            return result is GetOrCreateUserResult.AmbiguousSettings ? null : result.ServerUser;
        }

        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // Locking uses the highest values, so the lockout end time never passes and the
            // failure count stays at its limit.
            var result = await UpdateUserAsync(user, authenticationFailureCount: int.MaxValue, lockoutUntilUtc: DateTime.MaxValue, cancellationToken);
            return result is GetOrCreateUserResult.AmbiguousSettings ? null : result.ServerUser;
        }

        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            // Only the context of this user in the same multitenancy domain is cleared, so later
            // requests see the new primary team.
            var user = await _userDatabase.UpdateUserPrimaryTeamAsync(userId, primaryTeamId, cancellationToken);
            // destroy user context cache
            var allUserContexts = await _userContextScopeFactory.GetAllWithSameMultitenancyDomainAsync(cancellationToken);
            var sameContext = allUserContexts.FirstOrDefault(context => context.MyUser.Id == userId);
            if (sameContext is not null)
            {
                await _userContextScopeFactory.DestroyCacheAsync(sameContext.AuthenticationSessionId);
            }
            return user;
        }

        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        /// <summary>
        /// Continuations run synchronously after the keyed lock is released.
        /// </summary>
        readonly AsyncLockWithKey _getOrCreateUserLock = new(synchronousContinuations: true);
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly LicenseReader _licenseReader;

        /// <summary>
        /// This service always reports that users can be edited.
        /// </summary>
        public bool CanEditUsers => true;
    }
}
