namespace Oblatix.CyveTor.Shared.Display;

public enum DisplayHourFormat
{
    /// <summary>
    /// This is the zero value, so an unset format means 24-hour display.
    /// </summary>
    Hour24,
    Hour12,
}
