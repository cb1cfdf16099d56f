namespace Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

/// <summary>
/// A failure whose message is the translation of <see cref="TranslationKey" />.
/// </summary>
public class UserDisplayException(string translationKey) : Exception(translationKey)
{
    public string TranslationKey { get; } = translationKey;
}
