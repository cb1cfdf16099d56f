namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

/// <summary>
/// Outcome of adding an administrator: either created, or the reason it was not.
/// </summary>
public enum AddAdministratorResult
{
    Created,
    NotFound,
    InvalidUsername,
    InvalidPassword,
}
