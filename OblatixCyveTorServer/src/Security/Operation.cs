namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// What a caller may do on the server; a server role grants a set of them.
/// </summary>
public enum Operation
{
    CreateSetup,
    EditContent,
    EditEmailReportsSettings,
    EditLeave,
    EditProductivity,
    EditScreenshotsSettings,
    EditSettings,
    EditTeams,
    EditTimelines,
    ViewTimelines,
}
