/*
 * Replaces the productivity assignments of a single group. After the edit-productivity permission
 * check, it turns each requested assignment into an update keyed by assignee plus the request's
 * group. It then opens an updater, deletes stored keys of that group that the request no longer
 * lists, merges the listed ones in, and commits. Deletes and merges both go through the same
 * updater, so nothing is saved before the commit.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public class AssignProductivityToGroupRequestHandler : IRequestHandler<AssignProductivityToGroupRequest, Shared.Unit>
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

	public AssignProductivityToGroupRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, AssignmentUpdaterFactory assignmentUpdaterFactory)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_assignmentUpdaterFactory = assignmentUpdaterFactory;
	}

	public async Task<Shared.Unit> Handle(AssignProductivityToGroupRequest request, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

		var requestAssignmentGroup = new AssignmentGroup(request.GroupType.ToAssignmentGroupType(), request.GroupKey);

		// A null Assignee gives a key with a null assignee. ToDictionary throws if two assignments
		// produce the same key, for example two entries for the same assignee.
		var updateByKey = request.Assignments.Select(a => new AssignmentUpdate(new AssignmentKey(a.Assignee?.CreateAssignee(), requestAssignmentGroup), a.ProductivityType.ToProductivityType(), a.CategoryId))
			.ToDictionary(u => u.Key);

		using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);

		// Only stored keys whose group compares equal to the request's group are considered, so
		// assignments of other groups are left alone.
		foreach(var key in assignmentUpdater.GetAssignments().Select(a => a.Key).Where(a => a.Group == requestAssignmentGroup))
		{
			if(!updateByKey.ContainsKey(key)) assignmentUpdater.Delete(key);
		}
		// Each listed key becomes a new manual value or is merged with its stored value by the
		// extension in ProductivityUpdates.
		assignmentUpdater.AddOrMergeWithExisting(updateByKey.Values);

		// The using declaration disposes the updater when the method returns, after this commit or
		// after an exception.
		await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);

		return Shared.Unit.Value;
	}
}
