/*
 * Carries the handler's four arrays: assignee type names, name-sorted teams and users, and the
 * group's assignments.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record GetProductivityAssignmentsForGroupResponse(AssigneeTypeNameModel[] AssigneeTypeNames, AssigneeNameModel[] Teams, AssigneeNameModel[] Users, GroupAssignmentModel[] Assignments) : IResponse;
