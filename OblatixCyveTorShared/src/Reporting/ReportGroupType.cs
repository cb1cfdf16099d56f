namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// What an activity group is; the other names of one kind are aliases of it.
/// </summary>
public enum ReportGroupType : byte
{
    Application = 1,
    App = Application,
    Program = Application,
    Process = Application,
    Document = 2,
    WebSite = 3,
    UrlAddress = WebSite,
    ApplicationDomain = WebSite,
    Tag = 4,

    /// <summary>
    /// A group of a timeline read from outside (a plug-in's).
    /// </summary>
    External = 5,
}
