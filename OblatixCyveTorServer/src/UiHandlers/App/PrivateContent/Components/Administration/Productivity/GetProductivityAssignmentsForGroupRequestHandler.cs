/*
 * Answers a UI request for the productivity assignments of one group. After checking that the
 * caller may edit productivity, it loads all users and teams, reads the stored assignments without
 * the browser ones, keeps only those for the requested group type and key, and sorts them. It then
 * builds localized assignee type names and separate team and user name lists, each sorted by name,
 * so the client can label assignees. All four arrays go back in one response.
 */
#pragma warning disable VSTHRD111

using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public class GetProductivityAssignmentsForGroupRequestHandler : IRequestHandler<GetProductivityAssignmentsForGroupRequest, GetProductivityAssignmentsForGroupResponse>
{
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
  private readonly IUserDatabase _userDatabase;
  private readonly TeamDatabase _teamDatabase;
  private readonly TranslationCache _translationCache;
  private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;

  public GetProductivityAssignmentsForGroupRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase, TeamDatabase teamDatabase, TranslationCache translationCache, ProductivityAssignmentsReader productivityAssignmentsReader)
  {
    _authorizationTokenAccessor = authorizationTokenAccessor;
    _userDatabase = userDatabase;
    _teamDatabase = teamDatabase;
    _translationCache = translationCache;
    _productivityAssignmentsReader = productivityAssignmentsReader;
  }

  public async Task<GetProductivityAssignmentsForGroupResponse> Handle(GetProductivityAssignmentsForGroupRequest request, CancellationToken cancellationToken)
  {
    // This check runs before any database read, so the user, team and assignment loads happen only
    // after it.
    _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

    var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
    var teams = await _teamDatabase.GetAllAsync(cancellationToken);

    // Built from the request's group type and key and then compared with == against the group of
    // each assignment key.
    var requestAssignmentGroup = new AssignmentGroup(request.GroupType.ToAssignmentGroupType(), request.GroupKey);
    // Entries with no assignee sort first because false orders before true. Team assignees come
    // next, then every other type, and within each of these the ids ascend. For example, user 2,
    // team 7 and a null assignee come out as null, team 7, user 2.
    var assignments = (await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false)).AllExcludingBrowsers
                      .Where(a => a.Key.Group == requestAssignmentGroup)
                      .OrderBy(a => a.Key.Assignee is not null)
                      .ThenBy(a => a.Key.Assignee?.Type != AssigneeType.Team)
                      .ThenBy(a => a.Key.Assignee?.Id)
                      .ToArray();

    // The translation is used only to localize the assignee type names below.
    var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

    var assigneeTypeNames = new List<AssigneeTypeNameModel>();
    assigneeTypeNames.AddRange(AssigneeTypeNames.Get(translation).Select(AssigneeTypeNameModel.Create));
    var assigneeTypeNameModels = assigneeTypeNames.ToArray();

    var assigneeNames = new List<AssigneeNameModel>();
    // Team names are sorted by name and copied into their own array.
    assigneeNames.AddRange(teams.Select(AssigneeNameModel.Create).OrderBy(a => a.Name));
    var teamNameModels = assigneeNames.ToArray();

    // A fresh list is used here so that the user array gets no team entries.
    assigneeNames = new List<AssigneeNameModel>();
    assigneeNames.AddRange(users.Select(AssigneeNameModel.Create).OrderBy(a => a.Name));
    var userNameModels = assigneeNames.ToArray();

    var groupModels = new List<GroupAssignmentModel>();
    // Builds one model per filtered assignment and keeps the sort order set above.
    groupModels.AddRange(assignments.Select(GroupAssignmentModel.Create));

    return new GetProductivityAssignmentsForGroupResponse(assigneeTypeNameModels, teamNameModels, userNameModels, groupModels.ToArray());
  }
}
