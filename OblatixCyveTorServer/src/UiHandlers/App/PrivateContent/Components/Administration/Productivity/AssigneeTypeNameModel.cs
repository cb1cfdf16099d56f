/*
 * Keeps an assignee type name as it is and converts its type to the UI model through
 * ToAssigneeTypeModel.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssigneeTypeNameModel(AssigneeTypeModel AssigneeType, string Name)
{
  public static AssigneeTypeNameModel Create(AssigneeTypeName assigneeTypeName)
  {
    return new AssigneeTypeNameModel(assigneeTypeName.Type.ToAssigneeTypeModel(), assigneeTypeName.Name);
  }
}
