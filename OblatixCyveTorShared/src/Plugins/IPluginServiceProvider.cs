namespace Oblatix.CyveTor.Shared.Plugins;

/// <summary>
/// The services of each started plug-in, by plug-in id.
/// </summary>
public interface IPluginServiceProvider
{
    IServiceProvider? GetServiceProvider(string pluginId);
}
