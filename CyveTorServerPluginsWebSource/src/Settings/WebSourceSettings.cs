/*
 * Immutable record holding a single web source URL.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.WebSource.Settings
{
    public record WebSourceSettings(string Url);
}
