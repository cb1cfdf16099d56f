using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity.Db;
using Oblatix.CyveTor.Server.UiHandlers.PrivateContent;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Queries;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.AllowRest)]
public record GetProductivityAssignmentsForGroupRequest(int GroupType, string GroupKey) : IRequest<GetProductivityAssignmentsForGroupResponse>;

/// <summary>
/// The team and user lists are returned alongside the assignments, so one response carries the
/// names and the assignments of the group.
/// </summary>
public record GetProductivityAssignmentsForGroupResponse(
    AssigneeTypeNameModel[] AssigneeTypeNames,
    AssigneeNameModel[] Teams,
    AssigneeNameModel[] Users,
    GroupAssignmentModel[] Assignments
);
