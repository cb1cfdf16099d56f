using System.Globalization;

namespace Oblatix.CyveTor.Server.TranslationServices;

/// <summary>
/// The languages that have a translation file, each with its native name.
/// </summary>
public class LanguagesEnumerator
{
    public LanguageModel[] GetAllLanguages()
    {
        return Directory.GetFiles(TranslationService.Folder, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Order()
            .Select(name => new LanguageModel(name!, CultureInfo.GetCultureInfo(name!).NativeName))
            .ToArray();
    }
}
