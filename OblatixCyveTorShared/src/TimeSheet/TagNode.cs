namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// One timesheet row: its column values by column name, and its times in seconds, one partial
/// total per totals column, rounded and as measured.
/// </summary>
public class TagNode
{
    public Dictionary<string, object> Values { get; init; } = new();

    public object this[string columnName] => Values.GetValueOrDefault(columnName) ?? "";

    /// <summary>
    /// The row of the sums of the rows above it.
    /// </summary>
    public bool IsTotalsNode { get; init; }

    public long[] RoundedPartialTotals { get; init; } = [];

    public long[] ActualPartialTotals { get; init; } = [];

    public long Total { get; init; }

    public long ActualTotal { get; init; }

    public string Comments { get; init; } = "";
}
