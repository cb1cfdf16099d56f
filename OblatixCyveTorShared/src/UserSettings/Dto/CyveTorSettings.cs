/*
 * Mirrors the legacy client's settings as nested, mutable classes whose top-level sections are all
 * nullable. Each server entry carries its credentials, how tags are approved and the timelines the
 * client publishes. The user settings carry the tracking lists and a tracking schedule in the flat
 * legacy form.
 */
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// The legacy client's settings file (CyveTorSettings.xml); a section left null is not written.
/// </summary>
public class CyveTorSettings
{
    public CyveTorSettingsDataDirectory? DataDirectory { get; set; }

    public CyveTorSettingsTrayIcon? TrayIcon { get; set; }

    /// <summary>
    /// Password and license each wrap their text in a value object rather than holding a bare
    /// string.
    /// </summary>
    public CyveTorSettingsValue? Password { get; set; }

    public CyveTorSettingsValue? License { get; set; }

    public CyveTorSettingsTimelinePublisher? TimelinePublisher { get; set; }

    public CyveTorSettingsUpgrade? Upgrade { get; set; }

    public UserSettingsDto? UserSettings { get; set; }

    public CyveTorSettingsServer[]? Servers { get; set; }
}

public class CyveTorSettingsDataDirectory
{
    public string? Path { get; set; }
}

public class CyveTorSettingsTrayIcon
{
    public bool Show { get; set; }
}

public class CyveTorSettingsValue
{
    public string? Value { get; set; }
}

public class CyveTorSettingsTimelinePublisher
{
    public int? PublishInterval { get; set; }
}

public class CyveTorSettingsUpgrade
{
    public bool? Check { get; set; }
}

public class CyveTorSettingsServer
{
    public string? Url { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public bool? PublishScreenshots { get; set; }

    public ApproveTagsType? ApproveTagsType { get; set; }

    public SettingsServerTimelineDto[]? Timelines { get; set; }
}

/// <summary>
/// A timeline the client publishes; a null home is the client's own.
/// </summary>
public class SettingsServerTimelineDto
{
    public string? Home { get; set; }

    public string? SchemaName { get; set; }
}

/// <summary>
/// How the client takes the tags it loads from the server.
/// </summary>
public enum ApproveTagsType
{
    /// <summary>
    /// Suggest is the first member, so it is what a default ApproveTagsType holds.
    /// </summary>
    Suggest,
    Enforce,
}

public class UserSettingsDto
{
    public bool? AllowEdit { get; set; }

    public bool? AllowOffTheRecord { get; set; }

    public int? AwayWhenInactiveFor { get; set; }

    public bool? ComingFromAwayNotification { get; set; }

    public bool? EnableScreenshots { get; set; }

    public bool? TrackPrivateBrowsing { get; set; }

    public TrackingListsDto? TrackingLists { get; set; }

    /// <summary>
    /// One entry per weekday and window. LegacyTrackingScheduleDto.ToLegacyTrackingSchedule builds
    /// it from a TrackingScheduleDto and gives null for a null schedule.
    /// </summary>
    public LegacyTrackingScheduleDto? TrackingSchedule { get; set; }
}
