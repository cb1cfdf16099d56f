/*
 * Carries the URL and title posted to the settings and test-connection endpoints.
 */
namespace CyveTor.Server.Plugins.WebSource.Settings;

public record SettingsForm(string Url, string Title);
