/*
 * Assigns one productivity type and category to a batch of groups. After an authorization check,
 * each group becomes an update keyed only by its group, and all updates go through one updater
 * that merges them with existing assignments and commits once.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssignmentGroupModel(int GroupType, string GroupKey);

public class AssignProductivityToGroupsRequestHandler(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    AssignmentUpdaterFactory assignmentUpdaterFactory
) : IRequestHandler<AssignProductivityToGroupsRequest, Unit>
{
    public async Task<Unit> Handle(AssignProductivityToGroupsRequest request, CancellationToken cancellationToken)
    {
        // Runs before the empty check, so even an empty request must pass authorization.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        // An empty group list returns before any updater is created or committed.
        if (request.Groups.Any() is false)
            return Unit.Value;

        var requestProductivityType = request.ProductivityType.ToProductivityType();
        // Select is lazy, so the updates are built only when the updater enumerates them.
        var updates = request.Groups.Select(g => new AssignmentUpdate(
            new AssignmentKey(
                null,
                new AssignmentGroup(g.GroupType.ToAssignmentGroupType(), g.GroupKey)
            ),
            requestProductivityType,
            request.CategoryId
        ));

        using var assignmentUpdater = await assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
        assignmentUpdater.AddOrMergeWithExisting(updates);

        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
