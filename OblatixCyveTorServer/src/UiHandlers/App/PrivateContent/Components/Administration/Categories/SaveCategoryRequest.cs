/*
 * Creates or updates one custom productivity category in app settings. After the EditProductivity
 * authorization check, it opens a settings updater, rewrites the whole custom category list and
 * commits it. A request without an Id appends a new category; a request with an Id replaces the
 * matching entry.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

[UiRequest]
public record SaveCategoryRequest(
    int? Id,
    string CategoryName,
    string Color) : IRequest<Unit>;

public class SaveCategoryRequestHandler : IRequestHandler<SaveCategoryRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public SaveCategoryRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(SaveCategoryRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);
        // With multitenancy enabled the default updater scope is used; otherwise the write always
        // goes to the global scope.
        IGlobalAppSettingsUpdater appSettingsUpdater = _multitenancySettings.Enabled
                                          ? await _appSettings.GetUpdaterAsync(cancellationToken)
                                          : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        using (appSettingsUpdater)
        {
            var categories = appSettingsUpdater.GetCustomCategories().ToArray();
            if (!request.Id.HasValue)
            {
                // The first custom category gets 1001; later ones get the highest existing id plus
                // one, e.g. ids 1001 and 1004 give 1005, so gaps left below the maximum are not
                // reused.
                var id = !categories.Any() ? 1001 : categories.Max(c => c.Id) + 1;
                var customCategorySettings = new CustomCategorySettings(id, request.CategoryName, request.Color);
                // Existing categories are converted to settings form and the new one is appended,
                // so the list is written back as a whole.
                appSettingsUpdater.SetCustomCategories(categories.Select(ProductivitySettingsFormatter.FormatCustomCategory).Append(customCategorySettings));
            }
            else
            {
                // Only the entry whose Id matches is replaced; if no entry matches, the list is
                // written back unchanged and nothing is added.
                appSettingsUpdater.SetCustomCategories(categories
                                                           .Select(ProductivitySettingsFormatter.FormatCustomCategory)
                                                           .Select(
                                                               c => c.Id == request.Id
                                                                        ? new CustomCategorySettings(request.Id.Value, request.CategoryName, request.Color)
                                                                        : c));
            }

            await appSettingsUpdater.CommitAsync(cancellationToken);
        }

        return Unit.Value;
    }
}
