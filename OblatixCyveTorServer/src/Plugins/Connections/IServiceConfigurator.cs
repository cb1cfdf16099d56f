namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// Registers a plug-in's own services; the server finds one beside each plug-in class.
/// </summary>
public interface IServiceConfigurator
{
    void ConfigureServices(IServiceCollection services);
}
