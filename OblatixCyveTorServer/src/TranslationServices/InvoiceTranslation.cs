/*
 * Pairs a key with a read-only map of translated strings.
 */
namespace Oblatix.CyveTor.Server.TranslationServices;

public record InvoiceTranslation(
    string Key,
    IReadOnlyDictionary<string, string> Content);
