/*
 * Each getter reads a fresh global-scope snapshot, and each save opens its own updater, changes
 * one key and commits, so the registration and the connection are saved independently of each
 * other.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

/// <summary>
/// The plug-in's server-wide settings: the app registration and the one connected account.
/// </summary>
public class SettingsService(GlobalAppSettings appSettings)
{
    /// <summary>
    /// These are space-separated OAuth scopes; offline_access is what lets the sign-in return a
    /// refresh token.
    /// </summary>
    public const string Scopes = "offline_access Calendars.Read MailboxSettings.Read";
    private const string ConfigurationKey = "office365Calendar.configuration";
    private const string ConnectionKey = "office365Calendar.connection";

    public Configuration? GetConfiguration() => appSettings.GetSnapshotForGlobalScope().Get<Configuration>(ConfigurationKey);

    public Office365Connection? GetConnection() => appSettings.GetSnapshotForGlobalScope().Get<Office365Connection>(ConnectionKey);

    public Task SaveConfigurationAsync(Configuration configuration) => SaveAsync(ConfigurationKey, configuration);

    /// <summary>
    /// Null removes the connection.
    /// </summary>
    public Task SaveConnectionAsync(Office365Connection? connection) => SaveAsync(ConnectionKey, connection);

    private async Task SaveAsync(string key, object? value)
    {
        // CancellationToken.None on both updater steps keeps a started save from being cut off
        // before its commit.
        using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None).ConfigureAwait(false);
        updater.Update(key, value, UpdateOptions.RemoveIfNull);
        await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
    }
}
