using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

/// <summary>
/// The top application and web-site groups whose key or name contains the filter, browsers left out, each with
/// its productivity and category for everyone and the number of team and user assignments.
/// </summary>
public class GetProductivityAssignmentsRequestHandler(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    AdminTopGroupReport adminTopGroupReport,
    ProductivityAssignmentsReader productivityAssignmentsReader,
    TranslationCache translationCache) : IRequestHandler<GetProductivityAssignmentsRequest, GetProductivityAssignmentsResponse>
{
    public async Task<GetProductivityAssignmentsResponse> Handle(GetProductivityAssignmentsRequest request, CancellationToken cancellationToken)
    {
        // This throws before anything is read for users without EditProductivity.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        // Browser assignments are left out here, and browser groups are left out below. A group
        // with no assignments looks up an empty sequence, not an error.
        var assignmentsByGroup = (await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false)).AllExcludingBrowsers
            .ToLookup(a => a.Key.Group);
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var groups = await adminTopGroupReport.GetAsync(new AdminTopGroupQuery(GroupTypesExtensions.ReportGroupTypes, request.Filter), cancellationToken)
            .Where(g => !g.IsBrowserApp())
            .Select(g =>
            {
                var assignments = assignmentsByGroup[new AssignmentGroup(g.ReportGroupType.ToAssignmentGroupType(), g.Key)].ToArray();
                // Only the first assignment without an assignee counts as everyone's. With none,
                // productivity and category are null.
                var everyone = assignments.FirstOrDefault(a => a.Key.Assignee is null)?.Value;
                // The count covers team and user assignments together.
                return GroupReportModel.Create(g, everyone?.ProductivityType, everyone?.CategoryId, assignments.Count(a => a.Key.Assignee is not null));
            })
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return new GetProductivityAssignmentsResponse(ProductivityTypeNames.Get(translation).Select(ProductivityTypeNameModels.Create).ToArray(), groups);
    }
}
