using CyveTor.Server.Plugins.Office365Calendar.Authentication;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace CyveTor.Server.Plugins.Office365Calendar;

/// <summary>
/// The administrator's app registration, the sign-in with its callback, and the disconnect.
/// </summary>
[ApiController]
[Authorize]
[Route("ui-api/" + Office365CalendarPlugin.PluginRoot)]
public class Office365CalendarController : ControllerBase
{
    /// <summary>
    /// A fixed device id that goes, with the tenant's user id, into the environment id of every
    /// calendar timeline this controller creates.
    /// </summary>
    public const string DeviceId = "6f0b5a4e-1c9d-4e43-9a57-0c2f3d7b8e21";
    private readonly IServiceProvider _plugin;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;

    /// <summary>
    /// Plugin services come from the plugin's own service provider rather than the request's;
    /// construction fails if the plugin has none.
    /// </summary>
    public Office365CalendarController(IPluginServiceProvider pluginServiceProvider)
    {
        _plugin = pluginServiceProvider.GetServiceProvider(Office365CalendarPlugin.Id)
            ?? throw new InvalidOperationException($"Service provider for plugin '{Office365CalendarPlugin.Id}' not found");
        _settingsService = _plugin.GetRequiredService<SettingsService>();
        _connectionUrls = _plugin.GetRequiredService<ConnectionUrls>();
    }

    public record ConfigurationForm(string ClientId, string ClientSecret);

    [HttpGet("editconfiguration")]
    public async Task<ConnectionForm> GetConfiguration(CancellationToken cancellationToken)
    {
        var translation = (await _plugin.GetRequiredService<TranslationCache>().GetTranslationAsync(false, cancellationToken).ConfigureAwait(false)).Mapper;
        var configuration = _settingsService.GetConfiguration();
        // The secret field has no value, so a stored client secret is never sent back to the
        // browser. The redirect URI is built from the current request.
        return new ConnectionForm($"{translation["office365Calendar.name"]} - {translation["settings"]}", "",
            [
                new ConnectionInputField("clientId", ConnectionInputField.TypeString, translation["office365Calendar.clientId"], configuration?.ClientId),
                new ConnectionInputField("clientSecret", ConnectionInputField.TypeString, translation["office365Calendar.clientSecret"]),
                new ConnectionInputField("redirectUri", ConnectionInputField.TypeString, translation["office365Calendar.redirectUri"], RedirectUri),
            ],
            [
                new ConnectionAction(translation["save"], _connectionUrls.EditConfiguration(), ConnectionActionType.Api),
                new ConnectionAction(translation["cancel"], ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect),
            ]);
    }

    [HttpPost("editconfiguration")]
    public async Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
    {
        // The redirect URI comes from the current request, so saving through another host or
        // scheme stores that host's callback URL.
        await _settingsService.SaveConfigurationAsync(new Configuration(form.ClientId, form.ClientSecret, RedirectUri)).ConfigureAwait(false);
        return new ConnectionAction("saved", ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Redirect);
    }

    /// <summary>
    /// The Microsoft sign-in page to send the user to.
    /// </summary>
    [HttpGet("getoauthuri")]
    public ConnectionAction GetOAuthUri()
    {
        var configuration = _settingsService.GetConfiguration() ?? throw new InvalidOperationException("The Office 365 calendar is not configured.");
        // The session started here is what the callback later finds through its state parameter.
        var url = _plugin.GetRequiredService<AuthenticationSessionService>().StartSession(new AuthenticationSession(configuration, false));
        return new ConnectionAction("signIn", _plugin.GetRequiredService<OutsideHosts>().Rewrite(url), ConnectionActionType.Redirect);
    }

    /// <summary>
    /// Where the sign-in returns: the code becomes the account's tokens, and the user gets a
    /// timeline showing the calendar.
    /// </summary>
    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string state, string code, CancellationToken cancellationToken)
    {
        var result = await _plugin.GetRequiredService<AuthenticationSessionService>().HandleCallbackAsync(state, code, cancellationToken).ConfigureAwait(false);
        // Without tokens the sign-in failed. The escaped error goes into the message URL, and the
        // stored connection is left as it was.
        if (result.Tokens == null)
        {
            return Redirect("/" + _connectionUrls.Message(Uri.EscapeDataString(result.Error ?? ""), UrlMessageType.Error, ConnectionUrls.MyConnections));
        }

        // A reconnect reuses the existing timeline key; a new timeline is created only when no
        // connection is stored.
        var timelineKey = _settingsService.GetConnection()?.TimelineKey ?? await CreateTimelineAsync(cancellationToken).ConfigureAwait(false);
        // Replaces the whole stored connection, so the new refresh token overwrites any old one.
        await _settingsService.SaveConnectionAsync(new Office365Connection(result.Tokens.RefreshToken, timelineKey)).ConfigureAwait(false);
        return Redirect("/" + ConnectionUrls.MyConnections);
    }

    [HttpGet("disconnect")]
    public async Task<ConnectionAction> Disconnect()
    {
        // Without a connection nothing is deleted, but the dialog still closes.
        var connection = _settingsService.GetConnection();
        if (connection != null)
        {
            // The timeline is deleted before the connection is cleared, so if the delete throws,
            // the connection stays stored and disconnect can run again.
            await _plugin.GetRequiredService<ITimelineService>()
                .DeleteTimelineAsync(connection.TimelineKey, "User removed Office 365 calendar plugin", null, CancellationToken.None).ConfigureAwait(false);
            await _settingsService.SaveConnectionAsync(null).ConfigureAwait(false);
        }

        return new ConnectionAction("disconnected", null, ConnectionActionType.DialogClose);
    }

    private string RedirectUri => $"{Request.Scheme}://{Request.Host}{Request.PathBase}/{_connectionUrls.RedirectUriEndpoint()}";

    private async Task<string> CreateTimelineAsync(CancellationToken cancellationToken)
    {
        // A fresh GUID packed into a timeline key through TimelineIdConverter.
        var timelineKey = TimelineIdConverter.FromPack(Guid.NewGuid().ToString());
        // The owner is the signed-in user finishing the callback, while the environment id uses
        // the tenant's user id.
        var userId = _plugin.GetRequiredService<IUserAccessor>().User.UserId;
        var environment = new SystemEnvironment
        {
            { "deviceSystemName", "Office 365 Calendar" },
            { "deviceName", "Office 365 Calendar" },
            { "environmentId", PluginEnvironmentId.Create(DeviceId, _plugin.GetRequiredService<ITenantAccessor>().Tenant.UserId) },
        };
        // An external timeline whose schema inherits the group schema under TimelineSourceKey at
        // version 1.0.0.0. Its source key must match the one the activity reader is registered
        // under.
        var createTimeline = CreateTimeline.External(timelineKey, null, environment, userId, "Office 365 Calendar",
            ChangeLogSchemas.Group.CreateInherited(Office365CalendarPlugin.TimelineSourceKey, new Version(1, 0, 0, 0)), null,
            SystemEnvironment.CreateCurrent(SystemInfo.Current, _plugin.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetEnvironment()),
            new TimelineSource(Office365CalendarPlugin.TimelineSourceKey, null));
        await _plugin.GetRequiredService<ITimelineService>().CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);
        return timelineKey;
    }
}
