/*
 * Converts between the domain Assignee and its UI model, carrying the Id over unchanged and
 * mapping the type enum through ProductivityModelsExtensions.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssigneeModel(AssigneeTypeModel Type, int Id)
{
  public static AssigneeModel? Create(Assignee? assignee)
  {
    // A missing assignee yields no model rather than throwing, so callers must handle null.
    if (assignee is null) return null;
    return new(assignee.Type.ToAssigneeTypeModel(), assignee.Id);
  }

  public Assignee CreateAssignee()
  {
    return new(Type.ToAssigneeType(), Id);
  }

}
