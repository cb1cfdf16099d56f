using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using System.Reactive;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

/// <summary>
/// Request handler + request definition for changing tag color
/// </summary>
/// <param name="GroupId">ID do styl tagu</param>
/// <param name="NewColor">Nová barva</param>
/// <param name="UserId">ID uživatele, ktereho se to týká</param>
[UiRequest(UiRequestAccess.User)]
public record ChangeTagColorRequest(int GroupId, string NewColor, int? UserId): IRequest<Unit>;

/// <summary>
/// Handles a request to recolour one tag style, for the caller or for the user named by UserId.
/// </summary>
public class ChangeTagColorRequestHandler(TagEditorService tagEditorService, TagEditingUserHelper tagEditingUserHelper): IRequestHandler<ChangeTagColorRequest, Unit>
{
  public async Task<Unit> Handle(ChangeTagColorRequest request, CancellationToken cancellationToken)
  {
    // The target user is resolved before any change, so the colour is written under
    // serverUser.UserId rather than the raw request value; a null UserId is passed through to the
    // helper unchanged.
    var serverUser = await tagEditingUserHelper
      .GetUserForTagEditingAsync(request.UserId, cancellationToken)
      .ConfigureAwait(false);
    
    await tagEditorService.ChangeTagColorAsync(
       request.GroupId,
       request.NewColor,
       serverUser.UserId, 
      cancellationToken
    ).ConfigureAwait(false);
    
    // Unit only signals completion; the new colour is not sent back.
    return Unit.Default;
  }
}
