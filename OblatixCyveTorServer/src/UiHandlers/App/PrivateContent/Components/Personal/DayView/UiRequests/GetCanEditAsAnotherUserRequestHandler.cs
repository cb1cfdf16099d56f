/*
 * Answers whether the current user can edit tags as another user by asking TagEditingUserHelper
 * for the users available for tag editing and reporting true when it returns at least one.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetCanEditAsAnotherUserRequestHandler : IRequestHandler<GetCanEditAsAnotherUserRequest, GetCanEditAsAnotherUserResponse>
{
    private readonly TagEditingUserHelper _tagEditingUserHelper;

    public GetCanEditAsAnotherUserRequestHandler(TagEditingUserHelper tagEditingUserHelper)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task<GetCanEditAsAnotherUserResponse> Handle(GetCanEditAsAnotherUserRequest request,
        CancellationToken cancellationToken)
    {
        // Only whether this result has any entries matters here; the users themselves are not
        // passed back to the client.
        var users = await _tagEditingUserHelper.GetUsersForTagEditingAsync(cancellationToken);
        var canEditAsAnotherUser = ArrayExtensions.Any(users);
        return canEditAsAnotherUser
            ? new GetCanEditAsAnotherUserResponse(true)
            : new GetCanEditAsAnotherUserResponse(false);
    }
}
