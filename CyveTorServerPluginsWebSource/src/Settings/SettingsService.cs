/*
 * Builds, saves, tests and removes a web source connection through the plugin's connection form.
 * GetSettingsFormAsync reads the stored connection and its timeline name, then GetSettingsForm
 * renders the form from translated labels. SaveSettingsFormAsync creates a timeline and writes the
 * URL to global settings, and DisconnectUserAsync deletes both. TestConnectionAsync asks
 * DataAccessApi to reach a URL and returns an encoded message. Both settings changes go through an
 * updater that is committed and then disposed.
 */
using System.Web;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using CyveTor.Server.Plugins.WebSource.DataAccess;
using SystemEnvironment = Oblatix.CyveTor.Shared.SystemInformation.SystemEnvironment;
using SystemInfo = Oblatix.CyveTor.Shared.SystemInformation.SystemInfo;

namespace CyveTor.Server.Plugins.WebSource.Settings;

public class SettingsService(
    TranslationCache translationCache,
    GlobalAppSettings globalAppSettings,
    ConnectionUrls connectionUrls,
    ITimelineService timelineService,
    ITenantAccessor tenantAccessor,
    IUserAccessor userAccessor,
    DataAccessApi dataAccessApi)
{
    /// <summary>
    /// Fixed device id, combined with the tenant's user id to form the timeline's environment id.
    /// </summary>
    public static readonly string DeviceId = "2136fff6-d49d-447a-87d8-59ab0ebc7377";
    /// <summary>
    /// Also used as the translation key for the form title and as the timeline source and
    /// change-log schema key.
    /// </summary>
    public static readonly string DefaultTimelineSourceKey = "CyveTor/WebSource";
    public static readonly string DefaultTimelineDeviceName = "Web source";
    public static readonly string ConnectionHelpLink = "https://help.example/docs/server/administration/my-connections/web-source";
    /// <summary>
    /// Input ids of the URL and title fields in the form.
    /// </summary>
    public static readonly string SettingsUrlId = "url";
    public static readonly string SettingsTitleId = "title";

    public async Task<ConnectionForm> GetSettingsFormAsync(string id, CancellationToken cancellationToken = default)
    {
        var connection = globalAppSettings.GetSnapshot().GetWebSourceConnection(id);
        Timeline? timeline = null;
        // A timeline lookup happens only for a stored connection with a timeline key; otherwise
        // the form opens with an empty name.
        if (connection?.TimelineKey != null)
        {
            timeline = await timelineService.GetTimelineAsync(connection.TimelineKey, cancellationToken)
                .ConfigureAwait(false);
        }

        return await GetSettingsForm(new SettingsModel(timeline?.Name, connection?.Settings?.Url), id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ConnectionForm > GetSettingsForm(SettingsModel model, string id, CancellationToken cancellationToken)
    {
        // The title joins the translated source name and the translated word for settings with " -
        // ".
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        return new ConnectionForm(
            $"{translation.Mapper.GetValueOrDefault(DefaultTimelineSourceKey)} - {translation.Mapper.GetValueOrDefault("settings")}",
            ConnectionHelpLink,
            [
                new ConnectionInputField(
                    SettingsTitleId,
                    ConnectionInputField.TypeString,
                    translation.Mapper["webSource.webSourceTimelineName"],
                    Value: model.Name
                ),
                new ConnectionInputField(
                    SettingsUrlId,
                    ConnectionInputField.TypeString,
                    translation.Mapper["webSource.webSourceUrl"],
                    Value: model.Url,
                    Error: model.UrlError
                ),
            ],
            [
                new ConnectionAction(
                    translation.Mapper["webSource.testConnection"],
                    Url: connectionUrls.ApiAction("testConnection"),
                    Type: ConnectionActionType.Api
                ),
                new ConnectionAction(translation.Mapper["save"],
                    connectionUrls.ApiAction("settings", id),
                    ConnectionActionType.Api),
                new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.MyConnections,
                    ConnectionActionType.Redirect)
            ]);
    }

    /// <summary>
    /// Form values; UrlError, when set, is shown as the error of the URL field.
    /// </summary>
    public record SettingsModel(
        string? Name,
        string? Url,
        string? UrlError = null);

    /// <summary>
    /// Creates the timeline of a new connection (renames an existing one's) first and commits the settings
    /// entry second. If that throws, no settings are written.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form, string id, CancellationToken cancellationToken = default)
    {
        var settings = globalAppSettings.GetSnapshot().GetWebSourceConnection(id);
        // A connection counts as new when nothing is stored or it has no timeline key; a new one
        // gets a timeline key packed from a fresh GUID.
        var isNew = settings?.TimelineKey == null;
        var timelineKey = !isNew ? settings!.TimelineKey! : TimelineIdConverter.FromPack(Guid.NewGuid().ToString());
        await CreateTimelineAsync(timelineKey, form.Title, cancellationToken).ConfigureAwait(false);
        // CancellationToken.None keeps the caller's cancellation from stopping the settings write
        // once the timeline exists.
        var updater = await globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            .ConfigureAwait(false);
        try
        {
            var connection = new WebSourceConnection(id, form.Title, timelineKey,
                new WebSourceSettings(form.Url));
            // Stores only the URL settings and marks the entry enabled; the title lives on the
            // timeline.
            updater.SaveWebSourceConnection(id, connection);
            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            return new ConnectionAction("connected", "/connection/list", ConnectionActionType.Redirect);
        }
        finally
        {
            // The updater is disposed whether the save and commit succeed or throw.
            updater.Dispose();
        }
    }

    public async Task<ConnectionAction> DisconnectUserAsync(string id)
    {
        var settings = globalAppSettings.GetSnapshot().GetWebSourceConnection(id);
        // With nothing stored there is nothing to delete, so the dialog just closes.
        if (settings?.TimelineKey == null)
        {
            return new ConnectionAction("disconnected", null, ConnectionActionType.DialogClose);
        }
        
        // The timeline is deleted before the settings, so if this throws, the settings entry stays
        // in place.
        await timelineService.DeleteTimelineAsync(settings.TimelineKey, "User removed Web source plugin", null, CancellationToken.None)
            .ConfigureAwait(false);
        var updater = await globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            .ConfigureAwait(false);
        try
        {
            updater.DeleteWebSourceConnection(id);
            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            return new ConnectionAction("disconnected", null, ConnectionActionType.DialogClose);
        }
        finally
        {
            updater.Dispose();
        }
    }

    public async Task<ConnectionAction> TestConnectionAsync(SettingsForm form, CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        // An empty URL gives a warning without calling the API.
        if (form.Url.IsNullOrEmpty())
        {
            return new ConnectionAction(
                "test connection error",
                connectionUrls.Message(
                    CreateErrorMessage(
                        translation,
                        translation.Mapper["webSource.urlRequired"]),
                    UrlMessageType.Warning),
                ConnectionActionType.Html);
        }
        try
        {
            // Any exception from the test becomes a warning that shows its message.
            await dataAccessApi.TestConnection(form.Url, cancellationToken).ConfigureAwait(false);
            return new ConnectionAction(
                "test connection Successful",
                connectionUrls.Message(
                    EncodeMessage(translation.Mapper["webSource.testConnectionSuccessful"]),
                    UrlMessageType.Success),
                ConnectionActionType.Html);
        }
        catch (Exception ex)
        {
            return new ConnectionAction(
                "test connection error",
                connectionUrls.Message(CreateErrorMessage(translation, ex.Message), 
                    UrlMessageType.Warning),
                ConnectionActionType.Html);
        }

    }
    
    /// <summary>
    /// The translated prefix and the message are joined with no separator before encoding.
    /// </summary>
    private string CreateErrorMessage(Translation translation, string message) =>
        EncodeMessage(translation.Mapper.GetValueOrDefault("webSource.connectionError") + message);
    
    /// <summary>
    /// Percent-encodes the text, with spaces written as plus signs, as HttpUtility.UrlEncode does.
    /// </summary>
    private string EncodeMessage(string message) => HttpUtility.UrlEncode(message);

    private async Task CreateTimelineAsync(string timelineKey, string timelineName,
        CancellationToken cancellationToken)
    {
        // Builds an external timeline under the web source key, with both device names set to the
        // fixed device name and a group change-log schema inherited from the source key at version
        // 1.0.0.0. It is created for the current user and tagged with the current system
        // environment.
        var source = new TimelineSource(
            DefaultTimelineSourceKey,
            null);
        var environment = new SystemEnvironment
        {
            { "deviceSystemName", DefaultTimelineDeviceName },
            { "deviceName", DefaultTimelineDeviceName },
            { "environmentId", PluginEnvironmentId.Create(DeviceId, tenantAccessor.Tenant.UserId) }
        };
            
        var createTimeline = CreateTimeline.External(
                timelineKey,
                null,
                environment,
                userAccessor.User.UserId,
                timelineName,
                ChangeLogSchemas.Group.CreateInherited(
                    DefaultTimelineSourceKey,
                    new Version(1, 0, 0, 0)
                ),
                null,
                SystemEnvironment.CreateCurrent(SystemInfo.Current,
                    globalAppSettings.GetSnapshot().GetEnvironment()
                ),
                source
            );
        await timelineService.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);
    }
}
