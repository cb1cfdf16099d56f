/*
 * Defines a UI request, open to user access, to recolor a tag combination by its list id, and a
 * handler that resolves the user and passes the change to the tag editor service.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using System.Reactive;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

/// <summary>
/// Request handler + request definition for changing combination color BY combination id
/// </summary>
/// <param name="GroupListId">ID of combination</param>
/// <param name="NewColor">new color</param>
/// <param name="UserId">ID of user</param>
[UiRequest(UiRequestAccess.User)]
public record ChangeTagCombinationColorRequest(int GroupListId, string NewColor, int? UserId): IRequest<Unit>;

public class ChangeTagCombinationColorRequestHandler(TagEditorService tagEditorService, TagEditingUserHelper tagEditingUserHelper): IRequestHandler<ChangeTagCombinationColorRequest, Unit>
{
  public async Task<Unit> Handle(ChangeTagCombinationColorRequest request, CancellationToken cancellationToken)
  {
    // The user is resolved first, so the service receives the helper's user id, not the optional
    // UserId from the request, which may be null.
    var serverUser = await tagEditingUserHelper
      .GetUserForTagEditingAsync(request.UserId, cancellationToken)
      .ConfigureAwait(false);
    
    await tagEditorService.ChangeTagCombinationColorAsync(
      request.GroupListId,
      request.NewColor,
      serverUser.UserId, 
      cancellationToken
    ).ConfigureAwait(false);
    
    // Unit signals completion without a payload; exceptions from either awaited call are not
    // caught here and reach the caller.
    return Unit.Default;
  }
}
