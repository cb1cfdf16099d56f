/*
 * Provides typed helpers over the settings key "webSource.connections", which holds the array of
 * saved connections. Readers work on a snapshot and find one connection by id or by timeline key.
 * Writers work on an updater: they insert or replace by id, and they delete by id. Once no
 * connections remain, the whole "webSource" section is removed.
 */
using Oblatix.CyveTor.Shared;
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.WebSource.Settings
{
    public static class SettingsExtensions
    {
        public static WebSourceConnection[]? GetWebSourceConnections(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            return appSettingsSnapshot.Get<WebSourceConnection[]>("webSource.connections");
        }

        public static void SetWebSourceConnections(this IGlobalAppSettingsUpdater updater, WebSourceConnection[] value)
        {
            updater.Update("webSource.connections", value);
        }

        public static WebSourceConnection? GetWebSourceConnection(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string id)
        {
            var webSourceConnections = GetWebSourceConnections(appSettingsSnapshot);
            if (webSourceConnections == null) return null;
            // Returns null when the id is absent, and throws if two stored connections share the
            // id.
            return webSourceConnections.SingleOrDefault(x => x.Id == id);
        }

        public static WebSourceConnection? GetWebSourceConnectionByTimelineKey(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string timelineKey)
        {
            var webSourceConnections = GetWebSourceConnections(appSettingsSnapshot);
            if (webSourceConnections == null) return null;
            // A null timelineKey matches connections whose TimelineKey is also null.
            return webSourceConnections.SingleOrDefault(x => x.TimelineKey == timelineKey);
        }

        public static void SetWebSourceConnection(this IGlobalAppSettingsUpdater updater, WebSourceConnection value)
        {
            var webSourceConnections = updater.GetWebSourceConnections();
            if (webSourceConnections == null)
                webSourceConnections = [value];
            else
            {
                // Example: stored [A, B] with a value whose Id is B replaces index 1, giving [A,
                // B']; a value with new Id C gives [A, B, C].
                var index = Array.FindIndex(webSourceConnections, x => x.Id == value.Id);
                if (index >= 0)
                    webSourceConnections[index] = value;
                else
                    webSourceConnections = [.. webSourceConnections, value];
            }
           

            // The whole array is written back, not just the changed entry.
            updater.SetWebSourceConnections(webSourceConnections);
        }

        public static void SaveWebSourceConnection(this IGlobalAppSettingsUpdater updater, string id, WebSourceConnection connection)
        {
            // The with-expression copies the connection and stamps it with the id from the
            // request, overriding any Id it already had.
            updater.SetWebSourceConnection(connection with { Id = id });
        }

        public static void DeleteWebSourceConnection(this IGlobalAppSettingsUpdater updater, string id)
        {
            // If nothing is stored, the result is null, which is treated the same as an empty
            // array.
            var connections = updater.GetWebSourceConnections()?.Where(x => x.Id != id).ToArray();
            if (connections == null || connections.Length == 0)
            {
                // Removing the last connection deletes the parent "webSource" key instead of
                // storing an empty array.
                updater.Delete("webSource");
                return;
            }
            updater.SetWebSourceConnections(connections);
        }
    }
}
