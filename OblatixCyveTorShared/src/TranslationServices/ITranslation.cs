namespace Oblatix.CyveTor.Shared.TranslationServices;

public interface ITranslation
{
    string Translate(string key);
}
