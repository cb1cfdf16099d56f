/*
 * Builds the entries that the connections UI shows for web sources, reading saved connections from
 * the context's settings snapshot. GetConnections lists each saved connection whose timeline still
 * exists, with edit and disconnect actions. For any connection whose timeline is gone, it starts
 * deleting the stored entry instead. GetConnectionTypes and GetHelpConnection both offer a connect
 * action that opens the settings form under a freshly generated id. The help entry switches to its
 * connected state as soon as at least one connection is stored.
 */
using CyveTor.Server.Plugins.WebSource.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using CyveTor.Server.WebSource;

namespace CyveTor.Server.Plugins.WebSource.Settings
{
	public class ConnectionProvider : IConnectionProvider
	{
		/// <summary>
		/// Removes stored connections whose timeline no longer appears in the context.
		/// </summary>
		private readonly GarbageCollector _garbageCollector;
		private readonly ConnectionUrls _connectionUrls;

		public ConnectionProvider(GarbageCollector garbageCollector, ConnectionUrls connectionUrls)
		{
			_garbageCollector = garbageCollector;
			_connectionUrls = connectionUrls;
		}

		public Connection[] GetConnections(ConnectionContext context)
		{
			var snapshot = context.AppSettingsSnapshot;
			var scopes = snapshot.Scopes;
			var webSourceConnections = snapshot.GetWebSourceConnections();
			if (webSourceConnections == null)
				return Array.Empty<Connection>();

			var result = new List<Connection>();
			foreach (var connection in webSourceConnections)
			{
				// Connections without a timeline key are neither listed nor deleted.
				if (connection.TimelineKey == null)
					continue;

				// When context.Timelines is null, the lookup yields null, so every connection that
				// has a key is sent for deletion. If two timelines share the key, SingleOrDefault
				// throws.
				var timeline = context.Timelines?.SingleOrDefault(x => x.TimelineKey == connection.TimelineKey);
				if (timeline == null)
				{
					// The deletion task goes to Forget instead of being awaited, so the list is
					// returned without waiting for the settings to be committed.
					_garbageCollector.DeletePluginDataAsync(connection.Id, scopes).Forget();
					continue;
				}
				result.Add(new Connection(connection.Name,
					context.Translation["webSource.descriptionIfConnected"],
					context.Translation["webSource.name"],
					Actions:
						[
							new ConnectionAction(context.Translation["webSource.editSettings"],
								_connectionUrls.MyConnectionsForm("settings", connection.Id), ConnectionActionType.Default),
							new ConnectionAction(context.Translation["webSource.disconnect"],
								_connectionUrls.ApiAction("disconnect", connection.Id), ConnectionActionType.Danger),
						]));
			}
			return result.ToArray();
		}

		public ConnectionType[] GetConnectionTypes(ConnectionContext context)
		{
			return
			[
				new ConnectionType(
					context.Translation["webSource.name"],
					context.Translation["webSource.description"],
					new ConnectionAction(
						context.Translation["webSource.connect"],
						_connectionUrls.MyConnectionsForm("settings", Guid.NewGuid().ToString()),
						ConnectionActionType.Default
					)
				),
			];
		}

		public HelpConnection GetHelpConnection(ConnectionContext context)
		{
			var webSourceConnections = context.AppSettingsSnapshot.GetWebSourceConnections();
			// A missing array and an empty array both count as not connected.
			if (webSourceConnections == null || webSourceConnections.Length == 0)
			{
				return new HelpConnection(
					WebSourcePlugin.Id,
					context.Translation["webSource.name"],
					context.Translation["webSource.onboardingDescription"],
					false,
					new ConnectionAction(
						context.Translation["webSource.connect"],
						_connectionUrls.MyConnectionsForm("settings", Guid.NewGuid().ToString()),
						ConnectionActionType.Default
					),
					WebSourcePlugin.IconName
				);
			}

			return new HelpConnection(
				WebSourcePlugin.Id,
				context.Translation["webSource.name"],
				context.Translation["webSource.onboardingDescription"],
				true,
				new ConnectionAction(
					context.Translation["administration.plugins.connected"],
					null,
					null
				),
				WebSourcePlugin.IconName
			);
		}
	}
}
