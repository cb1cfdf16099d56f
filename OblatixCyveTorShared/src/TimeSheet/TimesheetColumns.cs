namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// What a timesheet column shows: the tags of the tracked time, one column per tag position.
/// </summary>
public enum ColumnType
{
    Tag,
}

/// <summary>
/// The time a timesheet is built from: a span of time on a day with its tags and notes.
/// </summary>
public record TimeSheetActivity(string[] Tags, DateOnly Date, long Seconds, string? Notes);

public interface IColumnOption
{
    string Name { get; }
    ColumnType ColumnType { get; }
    Func<TimeSheetActivity, IEnumerable<object>> Rows { get; }
    bool MultipleColumns { get; }
    Func<int, string> GetIndexName { get; }
}

/// <summary>
/// A column of a generated timesheet.
/// </summary>
public record GeneratedColumn(string Name, ColumnType ColumnType)
{
    /// <summary>
    /// The columns the options give for the activities: a column with multiple columns gets as
    /// many as the most values one activity has.
    /// </summary>
    public static GeneratedColumn[] Create(IEnumerable<IColumnOption> options, IReadOnlyCollection<TimeSheetActivity> activities) =>
        options.SelectMany(o => !o.MultipleColumns
                ? [new GeneratedColumn(o.Name, o.ColumnType)]
                : Enumerable.Range(0, activities.Select(a => o.Rows(a).Count()).DefaultIfEmpty(0).Max())
                    .Select(i => new GeneratedColumn(o.GetIndexName(i), o.ColumnType)))
            .ToArray();

    /// <summary>
    /// The column values of one activity by column name.
    /// </summary>
    public static Dictionary<string, object> GetValues(IEnumerable<IColumnOption> options, TimeSheetActivity activity) =>
        options.SelectMany(o => o.Rows(activity).Select((v, i) => (Name: o.MultipleColumns ? o.GetIndexName(i) : o.Name, Value: v)))
            .ToDictionary(a => a.Name, a => a.Value);
}
