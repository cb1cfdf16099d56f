namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Today;

/// <summary>
/// Where a user is in a day: nothing recorded, working, or gone since the last activity.
/// </summary>
public enum UserDayState
{
    Absent,
    Active,
    Away,
}
