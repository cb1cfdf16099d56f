/*
 * Answers a REST-allowed query with whether automatic categories are enabled. The value is read
 * from a snapshot of the global app settings and wrapped in a response record. Nothing is awaited,
 * so the handler returns a completed task.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.AllowRest)]
public record GetEnableAutomaticCategoriesRequest : IRequest<GetEnableAutomaticCategoriesResponse>;

public record GetEnableAutomaticCategoriesResponse(bool Enable);

public class GetEnableAutomaticCategoriesRequestHandler(
    GlobalAppSettings appSettings
) : IRequestHandler<GetEnableAutomaticCategoriesRequest, GetEnableAutomaticCategoriesResponse>
{
    public Task<GetEnableAutomaticCategoriesResponse> Handle(
        GetEnableAutomaticCategoriesRequest request, 
        CancellationToken cancellationToken
    )
    {
        // The snapshot is taken on each request rather than held by the handler.
        var enable = appSettings.GetSnapshot().GetAutomaticCategoriesEnabled();
        return Task.FromResult(new GetEnableAutomaticCategoriesResponse(enable));
    }
}
