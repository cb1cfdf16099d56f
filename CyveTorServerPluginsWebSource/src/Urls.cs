/*
 * Route segment shared by the controller route and the connection links.
 */
namespace CyveTor.Server.Plugins.WebSource
{
	public class Urls
	{
		public const string PluginRoot = "webSource";
	}
}
