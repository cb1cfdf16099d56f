/*
 * Builds the UI model of one group assignment, taking the assignee from the assignment's key and
 * the productivity type and category from its value.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record GroupAssignmentModel(AssigneeModel Assignee, ProductivityTypeModel? ProductivityType, int? CategoryId)
{
  public static GroupAssignmentModel Create(Assignment assignment)
  {
    // The assignee goes through AssigneeModel.Create, which returns null when the key holds no
    // assignee.
    return new(
        AssigneeModel.Create(assignment.Key.Assignee),
        assignment.Value.ProductivityType.ToProductivityTypeModel(),
        assignment.Value.CategoryId);
  }
}
