/*
 * Removes a custom category in two stages, each with its own updater and commit. First, every
 * productivity assignment whose CategoryId matches the requested id gets its ManualCategoryId
 * cleared. Then the category is filtered out of the custom category list held in app settings. The
 * caller must hold EditProductivity rights, which are checked before anything is written. Because
 * the stages commit separately, a failure in the second leaves the first already saved.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

// ReSharper disable once CheckNamespace

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest]
public record DeleteCategoryRequest(int Id) : IRequest<Unit>;

public class DeleteCategoryRequestHandler(
    GlobalAppSettings appSettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IMultitenancySettings multitenancySettings,
    AssignmentUpdaterFactory assignmentUpdaterFactory
) : IRequestHandler<DeleteCategoryRequest, Unit>
{
    public async Task<Unit> Handle(DeleteCategoryRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        // Every matching assignment goes through Update, and the whole batch is committed once
        // below before the updater is disposed.
        using (var assignmentUpdater = await assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var (key, value) in assignmentUpdater.GetAssignments().Where(a => a.Value.CategoryId == request.Id))
            {
                assignmentUpdater.Update(key, value with { ManualCategoryId = null });
            }

            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // With multitenancy on, the plain updater is used; otherwise the global-scope one is used.
        // This matches the scope that GetCategoriesRequestHandler reads its snapshot from.
        using (
            var appSettingsUpdater = multitenancySettings.Enabled
                ? await appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
                : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false)
        )
        {
            // The remaining categories are reformatted before being stored. An id that matches no
            // category leaves the list as it was.
            appSettingsUpdater.SetCustomCategories(
                appSettingsUpdater
                    .GetCustomCategories()
                    .Where(c => c.Id != request.Id)
                    .Select(ProductivitySettingsFormatter.FormatCustomCategory)
            );
            await appSettingsUpdater.CommitAsync(cancellationToken);
        }

        return Unit.Value;
    }
}
