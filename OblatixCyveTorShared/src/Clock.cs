namespace Oblatix.CyveTor.Shared;

public interface IClock
{
    DateTime Now { get; }
}

/// <summary>
/// The time of the machine.
/// </summary>
public class Clock : IClock
{
    public DateTime Now => DateTime.Now;

    public static readonly Func<DateTime> DateTimeUtcNow = () => DateTime.UtcNow;
}
