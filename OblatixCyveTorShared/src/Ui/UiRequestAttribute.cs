namespace Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Makes a request record reachable through ui-request/{name}; a record without it is not.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UiRequestAttribute : Attribute
{
    public UiRequestAttribute(UiRequestAccess access = UiRequestAccess.LoggedInUiUser)
    {
        Access = access;
    }

    public UiRequestAccess Access { get; }
}

/// <summary>
/// Who may send a UI request: <see cref="Public" /> anybody; <see cref="All" /> and <see cref="AllowRest" />
/// any signed-in caller, a device with its access token too; every other value a user signed in with
/// a password.
/// </summary>
public enum UiRequestAccess
{
    LoggedInUiUser,
    Public,
    All,
    AllowRest,
    App,
    EventProject,
    NormalUser,
    PrivateContent,
    ProxyAndImpersonation,
    RequireAuthorization,
    User,
    UserOrBackgroundSystemProcess,
}
