/*
 * Checks whether a proposed custom category name is already taken, returning the translated
 * duplicate-name message or a null Error when the name is free.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

[UiRequest]
public record ValidateCategoryNameRequest(
    int? CategoryId,
    string CategoryName) : IRequest<ValidateCategoryNameResponse>;

public record ValidateCategoryNameResponse(string Error);

public class ValidateCategoryNameRequestHandler : IRequestHandler<ValidateCategoryNameRequest, ValidateCategoryNameResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly TranslationCache _translationCache;
    private readonly IMultitenancySettings _multitenancySettings;

    public ValidateCategoryNameRequestHandler(
        GlobalAppSettings appSettings,
        TranslationCache translationCache,
        IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _translationCache = translationCache;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<ValidateCategoryNameResponse> Handle(ValidateCategoryNameRequest request, CancellationToken cancellationToken)
    {
        // Reads from the same scope the save handler writes to, so validation checks the list that
        // a save would change.
        var settings = _multitenancySettings.Enabled ? _appSettings.GetSnapshot() : _appSettings.GetSnapshotForGlobalScope();

        var categories = settings.GetCustomCategories().ToArray();
        var content = await _translationCache.GetTranslationAsync(withInvoiceTranslation: false, cancellationToken).ConfigureAwait(false);
        // Names match ignoring case. Skipping the category's own Id lets an edit keep its name,
        // including a change of case only. A new category has a null CategoryId, which equals no
        // stored Id, so every existing name counts as a clash.
        if (categories.Any(c => c.Id != request.CategoryId && c.Name.Equals(request.CategoryName, StringComparison.OrdinalIgnoreCase)))
        {
            return new ValidateCategoryNameResponse(content.Translate("administration.productivity.duplicateCategoryNameError"));
        }

        return new ValidateCategoryNameResponse(null);
    }
}
