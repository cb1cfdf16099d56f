/*
 * Turns an imported auto tag settings JSON document into the translated display model the day view
 * shows. The JSON is parsed into AutoTagSettings first; only when that yields an object is the
 * display language read from the global settings snapshot and its translation loaded, and both are
 * handed to GetAutoTagSettingsModel.Create.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class ImportAutoTagSettingsRequestHandler : IRequestHandler<ImportAutoTagSettingsRequest, ImportAutoTagSettingsResponse>
{
    private readonly TranslationService _translationService;
    private readonly GlobalAppSettings _globalAppSettings;

    public ImportAutoTagSettingsRequestHandler(TranslationService translationService, GlobalAppSettings globalAppSettings)
    {
        _translationService = translationService;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<ImportAutoTagSettingsResponse> Handle(ImportAutoTagSettingsRequest request, CancellationToken cancellationToken)
    {
        // With the camelCase policy and the default case-sensitive matching, incoming property
        // names must be camelCase to bind.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        var autoTagSettings = JsonSerializer.Deserialize<AutoTagSettings>(request.AutoTagSettingsJson, options);

        // A JSON null literal deserializes to null; the response then carries no model and no
        // translation is fetched.
        if (autoTagSettings == null)
        {
            return new ImportAutoTagSettingsResponse(null);
        }

        var snapshot = _globalAppSettings.GetSnapshot();
        var translation = await _translationService.GetTranslationWithoutInvoice(snapshot.GetDisplayLanguage(), cancellationToken);

        return new ImportAutoTagSettingsResponse(GetAutoTagSettingsModel.Create(autoTagSettings, translation));
    }
}
