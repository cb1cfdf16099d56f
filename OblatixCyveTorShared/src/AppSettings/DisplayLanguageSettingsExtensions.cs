namespace Oblatix.CyveTor.Shared.AppSettings;

public static class DisplayLanguageSettingsExtensions
{
    private const string Key = "display.language";

    /// <summary>
    /// The language of the server's texts, reports and emails; English when none is stored.
    /// </summary>
    public static string GetDisplayLanguage(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>(Key) ?? "en";

    public static void SetDisplayLanguage(this IGlobalAppSettingsUpdater updater, string language) => updater.Update(Key, language);
}
