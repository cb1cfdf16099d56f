/*
 * Carries one group's row for the start and end report: nullable average times, durations,
 * expected values and early or late day counts.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd
{
  public class StartEndItem
  {
    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    public int? AverageStartTime { get; set; }
    public int? AverageEndTime { get; set; }
    public int? AverageActiveTime { get; set; }
    public int? AverageAwayTime { get; set; }
    public int? Duration { get; set; }
    public int? ExpectedDuration { get; set; }
    public int? DaysEarlyLeave { get; set; }
    public int? DaysLateForWork { get; set; }
    public int? ExpectedStartTime { get; set; }
    public int? ExpectedEndTime { get; set; }

    /// <summary>
    /// Unlike the nullable metrics, this defaults to false, not null, when left unset.
    /// </summary>
    public bool DataExists { get; set; }
  }
}
