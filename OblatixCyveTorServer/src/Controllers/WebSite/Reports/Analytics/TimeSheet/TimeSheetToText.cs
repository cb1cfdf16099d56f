/*
 * Turns timesheet tag nodes into jagged object arrays: one header row, then one row per node.
 * GetText uses TimesheetHeader objects as header cells, each with a value and a type. It puts each
 * not-rounded time in parentheses in the same cell as the rounded time. GetExportData uses plain
 * header names and gives each not-rounded time its own column under its own header. Both methods
 * lay out columns in one order: generated columns, one per totals name, an optional grand total,
 * then optional notes. Cells are matched to headers only by position, so header and row building
 * must stay in step.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Server.TranslationServices;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public class TimeSheetToText
{
    /// <summary>
    /// First column row is list of columns headers formatted as {header, type}. 
    /// Other columns are the ones present in data, e.g.: [['Client', 'Project', 'Total', 'Notes'], ['Client A', 'Project X', '6:00:00', ''], ...]
    /// </summary>
    public static object[][] GetText(
        IEnumerable<TagNode> nodes, 
        IEnumerable<GeneratedColumn> columns,
        IEnumerable<object> totalsNames,
        bool includeTotal, 
        bool includeComments, 
        bool includeNotRounded,
        string decimalSeparator,
        TimeSpanFormat timeSpanFormat,
        Translation translation)
    {
        // Columns are walked once per node, so they are materialized once here; a sequence that is
        // already an ICollection is reused, and any other is copied to an array.
        var actualColumns = columns as ICollection<GeneratedColumn> ?? columns.ToArray();
        var header = actualColumns
            .Select(a => new TimesheetHeader { Value = a.Name, Type = a.ColumnType.ToString() })
            .ToList();
        // The cells under these headers come from each node's RoundedPartialTotals by position.
        // Those totals must match totalsNames in count and order, or the row shifts against its
        // header.
        totalsNames.Each(a => header.Add(new TimesheetHeader { Value = a, Type = translation.Mapper["total"] }));
        if (includeTotal)
        {
            header.Add(new TimesheetHeader { Value = translation.Mapper["total"], Type = translation.Mapper["total"] });
        }

        if (includeComments)
        {
            header.Add(new TimesheetHeader { Value = translation.Mapper["notes"], Type = translation.Mapper["notes"] });
        }

        // Headers are cast to object so the header row has the same object[] shape as the data
        // rows.
        var result = new List<object[]> { header.Select(a => (object)a).ToArray() };
        foreach (var node in nodes)
        {
            var row = new List<object>();
            actualColumns.Each((a, index) =>
            {
                // A totals node keeps only its first column's value and blanks the rest. For
                // example, with columns Client and Project, its row starts [node["Client"], "",
                // ...].
                if (!node.IsTotalsNode || index == 0)
                {
                    row.Add(node[a.Name]);
                }
                else
                {
                    row.Add("");
                }
            });
            node.RoundedPartialTotals.Each((a, index) =>
            {
                // Totals are in seconds and are formatted with the caller's separator and format.
                // With includeNotRounded, the actual total at the same index is appended in
                // parentheses, giving one cell such as "6:00:00 (5:52:00)". ActualPartialTotals
                // therefore needs an entry for every rounded index.
                row.Add(TimeSpanSeconds.FromSeconds(a).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)) + (includeNotRounded ? " (" + TimeSpanSeconds.FromSeconds(node.ActualPartialTotals[index]).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)) + ")" : ""));
            });

            if (includeTotal)
            {
                // The grand total follows the same one-cell pattern, using Total and ActualTotal.
                row.Add(TimeSpanSeconds.FromSeconds(node.Total).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)) + (includeNotRounded ? " (" + TimeSpanSeconds.FromSeconds(node.ActualTotal).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)) + ")" : ""));
            }

            if (includeComments)
            {
                row.Add(node.Comments);
            }

            result.Add(row.ToArray());
        }

        return result.ToArray();
    }

    /// <summary>
    /// First row is list of columns headers. 
    /// Other rows are the ones present in data, e.g.: [['Client', 'Project', 'Total', 'Notes'], ['Client A', 'Project X', '06:00:00', ''], ...]
    /// </summary>
    public static object[][] GetExportData(
        IEnumerable<TagNode> nodes,
        IEnumerable<GeneratedColumn> columns,
        IEnumerable<object> totalsNames,
        bool includeTotal,
        bool includeComments,
        bool includeNotRounded,
        string decimalSeparator,
        TimeSpanFormat timeSpanFormat,
        Translation translation)
    {
        // Materialized once for the same reason as in GetText.
        var actualColumns = columns as ICollection<GeneratedColumn> ?? columns.ToArray();
        var header = actualColumns.Select(a => (object)a.Name).ToList();
        // Each totals name adds one header, or two with includeNotRounded. The second header is
        // the name plus the translated not-rounded label in parentheses, matching the two cells
        // each partial total gets below.
        totalsNames.Each(a =>
        {
            header.Add(a);
            if (includeNotRounded)
            {
                header.Add(a + " (" + translation.Mapper["timesheet.notRounded"] + ")");
            }
        });
        if (includeTotal)
        {
            header.Add(translation.Mapper["total"]);
            if (includeNotRounded)
            {
                header.Add(translation.Mapper["total"] + " (" + translation.Mapper["timesheet.notRounded"] + ")");
            }
        }
        if (includeComments)
        {
            header.Add(translation.Mapper["notes"]);
        }

        // The header row goes first, so data rows start at index 1.
        var result = new List<object[]> { header.ToArray() };
        foreach (var node in nodes)
        {
            var row = new List<object>();
            actualColumns.Each((a, index) =>
            {
                if (!node.IsTotalsNode || index == 0)
                {
                    row.Add(node[a.Name]);
                }
                else
                {
                    row.Add("");
                }
            });
            // With not-rounded times on, each partial total takes two cells, under the two
            // headers of its totals name.
            node.RoundedPartialTotals.Each((a, index) =>
            {
                row.Add(TimeSpanSeconds.FromSeconds(a).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)));
                if (includeNotRounded)
                {
                    row.Add(TimeSpanSeconds.FromSeconds(node.ActualPartialTotals[index]).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)));
                }
            });

            if (includeTotal)
            {
                // These are two separate cells, in the same order as the total and not-rounded
                // total headers added above.
                row.Add(TimeSpanSeconds.FromSeconds(node.Total).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)));
                if (includeNotRounded)
                {
                    row.Add(TimeSpanSeconds.FromSeconds(node.ActualTotal).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat)));
                }
            }

            if (includeComments)
            {
                row.Add(node.Comments);
            }

            result.Add(row.ToArray());
        }

        return result.ToArray();
    }
}
