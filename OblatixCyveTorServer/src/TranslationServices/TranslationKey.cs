namespace Oblatix.CyveTor.Server.TranslationServices;

/// <summary>
/// Names one version of a language's texts: a changed translation file gives a new version.
/// </summary>
public record TranslationKey(string Language, long Version, bool WithInvoice)
{
    public string CreateETag() => $"\"{Language}-{Version}{(WithInvoice ? "-invoice" : "")}\"";
}
