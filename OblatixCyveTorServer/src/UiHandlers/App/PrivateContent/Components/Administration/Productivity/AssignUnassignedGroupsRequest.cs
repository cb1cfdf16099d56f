/*
 * Exposes a REST-allowed request that asks the automatic category scheduler to run with zero delay
 * and then completes at once.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.AllowRest)]
public record AssignUnassignedGroupsRequest : IRequest<Unit>;

public class AssignUnassignedGroupsRequestHandler(
    CategoriesAutomaticAssignmentScheduler categoriesAutomaticAssignmentScheduler
) : IRequestHandler<AssignUnassignedGroupsRequest, Unit>
{
    public Task<Unit> Handle(AssignUnassignedGroupsRequest request, CancellationToken cancellationToken)
    {
        // Schedule is called synchronously, and the handler returns an already completed task
        // rather than awaiting any assignment work.
        categoriesAutomaticAssignmentScheduler.Schedule(TimeSpan.Zero);
        return Task.FromResult(Unit.Value);
    }
}
