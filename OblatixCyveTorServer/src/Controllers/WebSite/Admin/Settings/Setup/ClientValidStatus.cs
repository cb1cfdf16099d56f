namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// The client account check: NotFound is a CyveTor user that exists but is locked.
/// </summary>
public enum ClientValidStatus
{
    Valid,
    NotFound,
    Invalid,
}
