namespace Oblatix.CyveTor.Shared.Plugins;

/// <summary>
/// Marks the class the server creates at start for a plug-in; its constructor registers the
/// plug-in's parts with the server.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PluginAttribute : Attribute
{
}
