/*
 * Answers a REST-allowed query with whether the automatic categories update is running. The flag
 * is taken from the running-state provider when the call is handled and returned in a response
 * record as a completed task.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.AllowRest)]
public record GetIsAutomaticCategoriesServiceRunningRequest : IRequest<GetIsAutomaticCategoriesServiceRunningResponse>;

public record GetIsAutomaticCategoriesServiceRunningResponse(bool IsRunning);

public class GetIsAutomaticCategoriesServiceRunningRequestHandler(
    AutomaticCategoriesUpdateRunningProvider automaticCategoriesUpdateRunningProvider
) : IRequestHandler<GetIsAutomaticCategoriesServiceRunningRequest, GetIsAutomaticCategoriesServiceRunningResponse>
{
    public Task<GetIsAutomaticCategoriesServiceRunningResponse> Handle(
        GetIsAutomaticCategoriesServiceRunningRequest request, 
        CancellationToken cancellationToken
    )
    {
        // The flag is read once per request and not tracked afterwards, so the caller gets a
        // point-in-time value that may change right after.
        return Task.FromResult(new GetIsAutomaticCategoriesServiceRunningResponse(
            automaticCategoriesUpdateRunningProvider.IsAutomaticCategoriesUpdateRunning
        ));
    }
}
