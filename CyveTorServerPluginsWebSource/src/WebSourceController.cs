/*
 * Exposes the authorized HTTP endpoints under "ui-api/webSource". The constructor resolves
 * SettingsService from the service provider registered for this plug-in's Id, and throws if no
 * such provider exists. Each action passes its arguments unchanged to that service and returns the
 * service's task, so all validation and persistence happen there. The connection id is a plain
 * string that is bound from the query string, matching the links that ConnectionProvider builds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using CyveTor.Server.WebSource;
using CyveTor.Server.Plugins.WebSource.Settings;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;


namespace CyveTor.Server.Plugins.WebSource
{
    [ApiController]
    [Authorize]
    [Route("ui-api/" + Urls.PluginRoot)]
    public class WebSourceController : ControllerBase
    {
        private readonly SettingsService _settingsService;

        public WebSourceController(IPluginServiceProvider pluginServiceProvider)
        {
            // SettingsService is fetched from the plug-in's provider rather than taken as a
            // constructor parameter.
            var provider = pluginServiceProvider.GetServiceProvider(WebSourcePlugin.Id)
                ?? throw new InvalidOperationException($"Service provider for plugin '{WebSourcePlugin.Id}' not found");
            _settingsService = provider.GetRequiredService<SettingsService>();
        }

        [HttpGet("settings")]
        public Task<ConnectionForm> GetSettings(string id)
        {
            return _settingsService.GetSettingsFormAsync(id);
        }

        /// <summary>
        /// The SettingsForm parameter is complex, so it binds from the request body, while id comes
        /// from the query string.
        /// </summary>
        [HttpPost("settings")]
        public Task<ConnectionAction> PostSettings(SettingsForm settings, string id, CancellationToken cancellationToken)
        {
            return _settingsService.SaveSettingsFormAsync(settings, id, cancellationToken);
        }

        /// <summary>
        /// Rebuilds the settings form from a model passed entirely in the query string.
        /// </summary>
        [HttpGet("settingserror")]
        public Task<ConnectionForm> GetSettingsErrorForm([FromQuery] SettingsService.SettingsModel model, string id, CancellationToken cancellationToken)
        {
            return _settingsService.GetSettingsForm(model, id, cancellationToken);
        }

        /// <summary>
        /// This is a GET, so the plain disconnect link built by ConnectionAction can trigger it
        /// directly.
        /// </summary>
        [HttpGet("disconnect")]
        public Task<ConnectionAction> DeleteData(string id)
        {
            return _settingsService.DisconnectUserAsync(id);
        }

        /// <summary>
        /// No id is taken, so this call works with the posted URL and title alone.
        /// </summary>
        [HttpPost("testconnection")]
        public Task<ConnectionAction> TestConnection(SettingsForm from, CancellationToken cancellationToken)
        {
            return _settingsService.TestConnectionAsync(from, cancellationToken);
        }
    }
}
