/*
 * Removes one saved web source connection from the global app settings. It opens an updater over
 * the given scopes, deletes the entry by id and commits. The updater is disposed even when the
 * delete or the commit throws.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.WebSource.Settings
{
    public class GarbageCollector
    {
        private readonly GlobalAppSettings _appSettings;

        public GarbageCollector(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public async Task DeletePluginDataAsync(string id, IReadOnlyList<SettingsScope> scopes)
        {
            var updater = await _appSettings.GetUpdaterAsync(scopes.ToArray()).ConfigureAwait(false);
            try
            {
                updater.DeleteWebSourceConnection(id);
                await updater.CommitAsync().ConfigureAwait(false);
            }
            finally
            {
                // Runs whether or not CommitAsync was reached.
                updater.Dispose();
            }
        }
    }
}
