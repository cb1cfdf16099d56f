/*
 * Returns the category list for the administration screen. The list is read from the app settings
 * snapshot of the scope chosen by the multitenancy flag, and categories are named with the cached
 * translation. Two views are built from the same array: one for selection pickers, sorted with the
 * Ignore category last, and one for editing that leaves Ignore out.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using JetBrains.Annotations;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

// ReSharper disable once CheckNamespace

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest]
public record GetCategoriesRequest : IRequest<GetCategoriesResponse>;

public record GetCategoriesResponse(IEnumerable<CategoryModel> CategoriesForSelection, IEnumerable<CategoryModel> CategoriesForEdit);

[UsedImplicitly]
public class GetCategoriesRequestHandler(
    GlobalAppSettings appSettings,
    TranslationCache translationCache,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IMultitenancySettings multitenancySettings
) : IRequestHandler<GetCategoriesRequest, GetCategoriesResponse>
{
    public async Task<GetCategoriesResponse> Handle(GetCategoriesRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        var snapshot = multitenancySettings.Enabled
            ? appSettings.GetSnapshot()
            : appSettings.GetSnapshotForGlobalScope();

        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        // The models are built into an array once, so both views below enumerate the same models
        // without reading the snapshot again.
        var categoriesForEdit = snapshot.GetCategories(translation).Select(CategoryModel.Create).ToArray();

        // The sort key puts Ignore at 1 and every other category at 0, then orders by name, so
        // Work, Ignore, Alpha becomes Alpha, Work, Ignore. This sequence stays lazy and runs when
        // the response is enumerated.
        var categoriesForSelection = categoriesForEdit.OrderBy(c => c.Id == CategoryIds.Ignore ? 1 : 0).ThenBy(c => c.Name);
        IEnumerable<CategoryModel> nonIgnoreCategories = [.. categoriesForEdit.Where(c => c.Id != CategoryIds.Ignore)];

        return new GetCategoriesResponse(categoriesForSelection, nonIgnoreCategories);
    }
}
