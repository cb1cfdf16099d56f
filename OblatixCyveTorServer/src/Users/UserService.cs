/*
 * Holds the dependencies shared by the parts of the user service. The constructor stores injected
 * databases, services and settings in read-only fields, which the partial class's methods then
 * use. Unlocking and the mail-error and primary-team updates load a user through the user
 * database, change it and save it back. Directory-name updates consult the global settings and the
 * Windows user finder first. A keyed async lock and a fixed edit permission complete the shared
 * state.
 */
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
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// All parameters except the service provider are stored as given; the provider is used
        /// once, during construction, and is not kept.
        /// </summary>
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
            // Resolved here rather than injected; GetRequiredService throws
            // InvalidOperationException when no LicenseReader is registered, so construction fails
            // instead of a later call.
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
        /// Thin public wrapper that awaits the private cleanup, so its exceptions and cancellation
        /// reach the caller unchanged.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            await RemoveAllDeletedUserReferences(cancellationToken);
        }

        /// <summary>
        /// Every user read and save in the unlock, mail-error, primary-team and directory-name
        /// methods goes through this store.
        /// </summary>
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        /// <summary>
        /// Queried only when the authentication type is "Windows", with the user's UserKey as the
        /// security id.
        /// </summary>
        readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        /// <summary>
        /// Turns the plain password given to an unlock into the hashed form that is saved.
        /// </summary>
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        /// <summary>
        /// Snapshots are taken per directory-name update rather than held here, so the
        /// authentication type is read on each call.
        /// </summary>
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
