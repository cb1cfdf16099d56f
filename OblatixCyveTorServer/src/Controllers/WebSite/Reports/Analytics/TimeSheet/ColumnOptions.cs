using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// The timesheet columns of the chosen column types, in their order.
/// </summary>
public static class ColumnOptions
{
    public static ColumnOption[] GetColumns(ITranslation translation, ColumnType[] columnTypes) =>
        columnTypes.Select(type => new ColumnOption
        {
            Name = translation.Translate("tag"),
            ColumnType = type,
            Rows = a => a.Tags,
            MultipleColumns = true,
            GetIndexName = i => $"{translation.Translate("tag")} {i + 1}",
        }).ToArray();
}
