namespace Oblatix.CyveTor.Server.TranslationServices;

/// <summary>
/// A language as a short name and a long name.
/// </summary>
public record LanguageModel(string ShortName, string LongName);
