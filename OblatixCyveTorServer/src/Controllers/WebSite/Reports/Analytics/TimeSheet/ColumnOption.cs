/*
 * Holds one column definition: a name, a column type, a function that produces row values from a
 * TimeSheetActivity, a multiple-columns flag and an index-to-name function.
 */
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public class ColumnOption: IColumnOption
{
    public string Name { get; set; }
    public ColumnType ColumnType { get; set; }
    public Func<TimeSheetActivity, IEnumerable<object>> Rows { get; set; }
    public bool MultipleColumns { get; set; }
    public Func<int, string> GetIndexName { get; set; }
}
