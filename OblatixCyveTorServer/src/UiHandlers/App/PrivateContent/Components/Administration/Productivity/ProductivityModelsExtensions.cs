/*
 * Maps enums in both directions between the domain settings types and the UI model types, and
 * turns stored group codes into assignment group types. Each non-nullable overload casts its
 * argument to the nullable form and reuses that overload's switch, so each mapping is written
 * once. Nullable overloads pass null through. Any enum value without a case, including undefined
 * numeric values, throws ArgumentOutOfRangeException rather than being guessed.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public static class ProductivityModelsExtensions
{
  public static AssigneeTypeModel ToAssigneeTypeModel(this AssigneeType assigneeType)
  {
    // The argument is never null here, so the nullable overload returns a value and .Value cannot
    // throw; unmapped values already throw inside that overload.
    return ToAssigneeTypeModel((AssigneeType?)assigneeType)!.Value;
  }

  /// <summary>
  /// Lets the nullability analyzer treat the result as non-null whenever the argument is non-null,
  /// so callers need no extra null checks.
  /// </summary>
  [return: NotNullIfNotNull(nameof(assigneeType))]
  public static AssigneeTypeModel? ToAssigneeTypeModel(this AssigneeType? assigneeType)
  {
    if (assigneeType is null) return null;

    return assigneeType switch
    {
      AssigneeType.User => AssigneeTypeModel.User,
      AssigneeType.Team => AssigneeTypeModel.Team,
      _ => throw new ArgumentOutOfRangeException(paramName: nameof(assigneeType), actualValue: assigneeType, message: null),
    };
  }

  public static AssigneeType ToAssigneeType(this AssigneeTypeModel assigneeType)
  {
    return ToAssigneeType((AssigneeTypeModel?)assigneeType)!.Value;
  }

  [return: NotNullIfNotNull(nameof(assigneeType))]
  public static AssigneeType? ToAssigneeType(this AssigneeTypeModel? assigneeType)
  {
    if (assigneeType is null) return null;

    return assigneeType switch
    {
      AssigneeTypeModel.User => AssigneeType.User,
      AssigneeTypeModel.Team => AssigneeType.Team,
      _ => throw new ArgumentOutOfRangeException(paramName: nameof(assigneeType), actualValue: assigneeType, message: null),
    };
  }

  /// <summary>
  /// Ignore, Productive and Unproductive map by name, so matching members need not share numeric
  /// values.
  /// </summary>
  public static ProductivityTypeModel ToProductivityTypeModel(this ProductivityType productivityType)
  {
    return ToProductivityTypeModel((ProductivityType?)productivityType)!.Value;
  }

  [return: NotNullIfNotNull(nameof(productivityType))]
  public static ProductivityTypeModel? ToProductivityTypeModel(this ProductivityType? productivityType)
  {
    if (productivityType is null) return null;
    return productivityType switch
    {
      ProductivityType.Ignore => ProductivityTypeModel.Ignore,
      ProductivityType.Productive => ProductivityTypeModel.Productive,
      ProductivityType.Unproductive => ProductivityTypeModel.Unproductive,
      _ => throw new ArgumentOutOfRangeException(paramName: nameof(productivityType), actualValue: productivityType, message: null),
    };
  }

  public static ProductivityType ToProductivityType(this ProductivityTypeModel productivityType)
  {
    return ToProductivityType((ProductivityTypeModel?)productivityType)!.Value;
  }

  [return: NotNullIfNotNull(nameof(productivityType))]
  public static ProductivityType? ToProductivityType(this ProductivityTypeModel? productivityType)
  {
    if (productivityType is null) return null;
    return productivityType switch
    {
      ProductivityTypeModel.Ignore => ProductivityType.Ignore,
      ProductivityTypeModel.Productive => ProductivityType.Productive,
      ProductivityTypeModel.Unproductive => ProductivityType.Unproductive,
      _ => throw new ArgumentOutOfRangeException(paramName: nameof(productivityType), actualValue: productivityType, message: null),
    };
  }

  /// <summary>
  /// The int is narrowed to a byte first; in the default unchecked context only the low eight bits
  /// remain, so 257 becomes 1 before the enum lookup.
  /// </summary>
  public static AssignmentGroupType ToAssignmentGroupType(this int groupType)
  {
    return ToAssignmentGroupType((ReportGroupType)(byte)groupType);
  }

  public static AssignmentGroupType ToAssignmentGroupType(this byte groupType)
  {
    return ToAssignmentGroupType((ReportGroupType)groupType);
  }

  /// <summary>
  /// Only App and WebSite have an assignment group type; every other report group type throws.
  /// </summary>
  public static AssignmentGroupType ToAssignmentGroupType(this ReportGroupType groupType)
  {
    return groupType switch
    {
      ReportGroupType.App => AssignmentGroupType.Application,
      ReportGroupType.WebSite => AssignmentGroupType.WebSite,
      _ => throw new ArgumentOutOfRangeException(paramName: nameof(groupType), actualValue: groupType, message: null),
    };
  }

  /// <summary>
  /// The codes are written out in the switch, App giving 1 and WebSite giving 3, so they do not
  /// follow the enum's underlying values; other types throw.
  /// </summary>
  public static byte ToIntValue(this ReportGroupType groupType)
  {
    return groupType switch
    {
      ReportGroupType.App => 1,
      ReportGroupType.WebSite => 3,
      _ => throw new ArgumentOutOfRangeException(paramName: nameof(groupType), actualValue: groupType, message: null),
    };
  }

}
