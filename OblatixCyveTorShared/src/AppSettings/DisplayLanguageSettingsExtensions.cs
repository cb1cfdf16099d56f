namespace Oblatix.CyveTor.Shared.AppSettings;

public static class DisplayLanguageSettingsExtensions
{
    private const string Key = "displayLanguage";

    /// <summary>
    /// The language of the texts; English unless one is chosen.
    /// </summary>
    public static string GetDisplayLanguage(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>(Key) ?? "en";

    public static void SetDisplayLanguage(this IGlobalAppSettingsUpdater updater, string language) => updater.Update(Key, language);
}
