/*
 * Flattens a report group, together with its productivity type, category id and custom assignment
 * count, into one UI row. The group type becomes an integer, and the total time passes through
 * unchanged.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record GroupReportModel(int GroupType, string Key, string Name, string Color, bool HasIcon, ProductivityTypeModel? ProductivityType, int? CategoryId, int NoOfCustomAssignments, TimeSpanSeconds TotalSeconds)
{
  public static GroupReportModel Create(TopGroup group, ProductivityType? productivityType, int? categoryId, int noOfCustomAssignments)
  {
    // A null productivity type is passed straight to ToProductivityTypeModel, so that method
    // decides the field's value.
    return new GroupReportModel(group.ReportGroupType.ToIntValue(), group.Key, group.Name, group.Color, group.HasIcon, productivityType.ToProductivityTypeModel(), categoryId, noOfCustomAssignments, group.TotalTime);
  }
}
