namespace Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

public class TrackingListsDto
{
    public bool? IncludeChildProcesses { get; set; }

    public string[]? ProcessWhitelist { get; set; }

    public string[]? ProcessBlacklist { get; set; }

    public string[]? WebsiteWhitelist { get; set; }

    public string[]? WebsiteBlacklist { get; set; }
}

public class TrackingScheduleDto
{
    public Day[] Days { get; set; } = [];
}

/// <summary>
/// A weekday (0 = Sunday) with the windows in which tracking is on.
/// </summary>
public record Day(int DayOfWeek, TrackingEnabledDto[] Enabled);

/// <summary>
/// A window as "hh:mm" texts.
/// </summary>
public record TrackingEnabledDto(string From, string To);

/// <summary>
/// The schedule as the legacy client reads it: one entry per weekday and window.
/// </summary>
public class LegacyTrackingScheduleDto
{
    public LegacyTrackingScheduleDayDto[] Days { get; set; } = [];

    public static LegacyTrackingScheduleDto? ToLegacyTrackingSchedule(TrackingScheduleDto? schedule) =>
        schedule == null
            ? null
            : new LegacyTrackingScheduleDto
            {
                Days = schedule.Days
                    .SelectMany(d => d.Enabled.Select(e => new LegacyTrackingScheduleDayDto { DayOfWeek = d.DayOfWeek, From = e.From, To = e.To }))
                    .ToArray(),
            };
}

public class LegacyTrackingScheduleDayDto
{
    public int DayOfWeek { get; set; }

    public string From { get; set; } = "";

    public string To { get; set; } = "";
}
