/*
 * Wires the web source plug-in into the host. When it is constructed, it registers its connection
 * provider under the plug-in Id. It also registers its activity reader as the external timeline
 * source reader under the default timeline source key. The class keeps no state, so these two
 * registrations are its only effect.
 */
using System.Text.Json;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.WebSource.Settings;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using CyveTor.Server.Plugins.WebSource.DataAccess;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace CyveTor.Server.WebSource
{
	[Plugin]
	public class WebSourcePlugin
	{
		/// <summary>
		/// Also used by WebSourceController to find the plug-in's services and by both
		/// HelpConnection results.
		/// </summary>
		public const string Id = "CyveTor.Server.WebSource";
		/// <summary>
		/// Icon shown by both results of ConnectionProvider.GetHelpConnection.
		/// </summary>
		public const string IconName = "web-source.svg";

		public WebSourcePlugin(ConnectionRegistry connectionRegistry, TimelineSourceRegistry timelineSourceRegistry, ConnectionProvider connectionProvider, ActivityReader activityReader)
		{
			connectionRegistry.Register(Id, connectionProvider);
			// The reader is keyed by the settings service's default timeline source key rather
			// than by the plug-in Id.
			timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.DefaultTimelineSourceKey, activityReader);
		}
	}
}
