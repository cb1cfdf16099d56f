using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// The days From through To, both included; like <see cref="TransferAutoTagsToTagsRequest" />.
/// </summary>
[UiRequest(UiRequestAccess.ProxyAndImpersonation)]
public record TransferAutoTagsToTagsForRangeRequest(DateOnly From, DateOnly To, int? UserId, string TagMode, string TimelineKey) : IRequest<Unit>;
