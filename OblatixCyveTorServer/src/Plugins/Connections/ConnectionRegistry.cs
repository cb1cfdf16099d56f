/*
 * Keeps plugin objects keyed by plugin id and answers connection queries by asking the registered
 * objects that implement the provider interfaces. Each query builds a fresh ConnectionContext from
 * a settings snapshot and the translation with invoice texts. Timelines are loaded only for the
 * connection and type queries. A plugin must be registered before a query to appear in its result.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

public class ConnectionRegistry
{
    /// <summary>
    /// Values are plain objects, so each query uses only those that implement the interface it
    /// needs and skips the rest.
    /// </summary>
    private readonly Dictionary<string, object> _connectionsByPluginId = new();
    private readonly GlobalAppSettings _appSettings;
    private readonly TranslationCache _translationCache;
    /// <summary>
    /// Being Lazy, the timeline service is created only when a connection or type query first reads
    /// Value.
    /// </summary>
    private readonly Lazy<ITimelineService> _timelineService;

    public ConnectionRegistry(GlobalAppSettings appSettings, TranslationCache translationCache, Lazy<ITimelineService> timelineService)
    {
        _appSettings = appSettings;
        _translationCache = translationCache;
        _timelineService = timelineService;
    }

    public void Register(string pluginId, object connection)
    {
        // Dictionary.Add throws ArgumentException when the same plugin id is registered twice.
        _connectionsByPluginId.Add(pluginId, connection);
    }

    public void Unregister(string pluginId)
    {
        // Removing an id that was never registered does nothing.
        _connectionsByPluginId.Remove(pluginId);
    }

    public async Task<Connection[]> GetMyConnections()
    {
        // The providers get the translation with invoice texts.
        var translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: true, CancellationToken.None).ConfigureAwait(false);
        var timelines = await _timelineService.Value.GetTimelinesAsync(CancellationToken.None);
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, timelines);
        // SelectMany flattens the providers' results, so one provider with two connections and
        // another with one give an array of three.
        return _connectionsByPluginId.Values.OfType<IConnectionProvider>().SelectMany(x => x.GetConnections(context)).ToArray();
    }

    public async Task<ConnectionType[]> GetConnectionTypes()
    {
        var translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: true, CancellationToken.None).ConfigureAwait(false);
        var timelines = await _timelineService.Value.GetTimelinesAsync(CancellationToken.None);
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, timelines);

        return _connectionsByPluginId.Values.OfType<IConnectionProvider>()
            .SelectMany(x => x.GetConnectionTypes(context)).ToArray();
    }

    public async Task<Connection[]> GetConnectionsConfiguration()
    {
        var translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: true, CancellationToken.None).ConfigureAwait(false);
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, null);
        // Each configuration provider yields at most one entry, and WhereNotNull drops null
        // results, so three providers where one returns null give two entries.
        return _connectionsByPluginId.Values.OfType<IConnectionConfigurationProvider>().Select(x => x.GetConnectionConfiguration(context)).WhereNotNull().ToArray();
    }

    public async Task<HelpConnection[]> GetConnectionsForHelp()
    {
        var translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: true, CancellationToken.None).ConfigureAwait(false);
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, null);

        return _connectionsByPluginId.Values.OfType<IConnectionProvider>().Select(x => x.GetHelpConnection(context))
            .WhereNotNull().ToArray();
    }
}
