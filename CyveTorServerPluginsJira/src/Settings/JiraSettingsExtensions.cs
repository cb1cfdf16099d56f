using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Jira.Settings;

/// <summary>
/// Who gets the sync report mail.
/// </summary>
public record JiraEmailSettings(ICollection<string> Emails);

public static class JiraSettingsExtensions
{
    public const string EmailSettingsKey = "jira.emailSettings";

    /// <summary>
    /// The result is nullable, so callers must handle email settings that were never saved.
    /// </summary>
    public static JiraEmailSettings? GetJiraEmailSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JiraEmailSettings>(EmailSettingsKey);
}
