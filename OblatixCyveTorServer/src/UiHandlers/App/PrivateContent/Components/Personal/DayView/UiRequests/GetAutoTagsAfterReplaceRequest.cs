using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// Find and Replace are tag combinations; the selected auto-tags' names get the replacement.
/// </summary>
[UiRequest(UiRequestAccess.NormalUser)]
public record GetAutoTagsAfterReplaceRequest(ReplaceAutoTagModel[] ExistingAutoTags, string[] SelectedAutoTagIds, string? Find, string? Replace)
    : IRequest<GetAutoTagsAfterReplaceResponse>;

public record GetAutoTagsAfterReplaceResponse(ReplaceAutoTagModel[] AutoTags);
