/*
 * Request for logged-in UI users naming several groups, with an optional productivity type and an
 * optional category to assign to them.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.LoggedInUiUser)]
public record AssignProductivityToGroupsRequest(AssignmentGroupModel[] Groups, ProductivityTypeModel? ProductivityType, int? CategoryId) : IRequest<Shared.Unit>;
