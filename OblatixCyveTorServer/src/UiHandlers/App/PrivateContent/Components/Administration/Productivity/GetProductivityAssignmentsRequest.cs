/*
 * Asks for productivity assignments with a filter string, and the attribute marks it with
 * UiRequestAccess.All.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.All)]
public record GetProductivityAssignmentsRequest(string Filter) : IRequest<GetProductivityAssignmentsResponse>;
