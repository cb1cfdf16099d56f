/*
 * Request for logged-in UI users that replaces one group's productivity assignments with the given
 * list; its handler deletes stored assignments of that group that are not listed.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.LoggedInUiUser)]
public record AssignProductivityToGroupRequest(int GroupType, string GroupKey, GroupAssignmentModel[] Assignments) : IRequest<Shared.Unit>;
