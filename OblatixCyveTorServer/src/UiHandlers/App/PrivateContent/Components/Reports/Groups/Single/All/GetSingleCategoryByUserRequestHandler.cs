using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

/// <summary>
/// The users with the most time in the category, at most MaxResultCount of them.
/// </summary>
public class GetSingleCategoryByUserRequestHandler(CategoriesService categoriesService) : IRequestHandler<GetSingleCategoryByUserRequest, GetSingleCategoryByUserResponse>
{
    public async Task<GetSingleCategoryByUserResponse> Handle(GetSingleCategoryByUserRequest request, CancellationToken cancellationToken) =>
        new(await categoriesService.GetCategoriesByUserAsync(request.CategoryName, request.From, request.To, request.TeamId, request.UserIds ?? [],
            request.MaxResultCount, request.DaysOfWeek ?? "", request.HoursOfDay ?? "", cancellationToken).ConfigureAwait(false));
}
