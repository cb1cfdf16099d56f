using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

/// <summary>
/// The productive and unproductive time of the period that starts on <see cref="Date" />.
/// </summary>
public record ProductivityByTimeRow(DateOnly Date, TimeSpanSeconds Productive, TimeSpanSeconds Unproductive)
{
    public static ProductivityByTimeRow Create(DateOnly date, TimeSpanSeconds productive, TimeSpanSeconds unproductive) => new(date, productive, unproductive);
}
