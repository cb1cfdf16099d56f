using Autofac;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.UiRequests;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Users, teams, roles, sign-in, the user's context and the UI request handlers.
/// </summary>
public class UsersModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Registered as singletons: whatever they depend on is held for the container's lifetime.
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<AuthorizationReader>().SingleInstance();
        builder.RegisterType<UserContextFactory>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        // One instance serves both IUserAccessor and IAuthorizationTokenAccessor.
        builder.RegisterType<UserContextAccessor>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<SecurityServiceFactory>().SingleInstance();
        builder.RegisterType<TagEditingUserHelper>().SingleInstance();
        builder.RegisterType<ClientSettingsCache>().As<IClientSettingsCache>().SingleInstance();
        // Handlers are created per lifetime scope and may depend on the singletons above.
        UiRequestEndpoint.RegisterHandlers(builder);

        // The notifications, tag combination lists and screenshots that the user service uses.
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
    }
}
