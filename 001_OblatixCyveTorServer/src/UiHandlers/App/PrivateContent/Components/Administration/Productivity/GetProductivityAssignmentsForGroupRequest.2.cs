using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

/// <summary>
/// GroupKey is matched as given against the stored group key, so a key that matches no group gives
/// an empty Assignments array.
/// </summary>
public record GetProductivityAssignmentsForGroupRequest(GroupTypeModel GroupType, string GroupKey) : IRequest<GetProductivityAssignmentsForGroupResponse>;
