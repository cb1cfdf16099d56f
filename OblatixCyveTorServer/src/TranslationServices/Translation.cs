/*
 * Bundles a translation key with two views of the same settings: a UTF-8 JSON file result tagged
 * with an ETag derived from the key for HTTP clients, and a string map for server-side lookups.
 */
namespace Oblatix.CyveTor.Server.TranslationServices;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Mvc;

public record Translation(TranslationKey Key, TranslationForHttp ForHttp, IReadOnlyDictionary<string, string> Mapper) : ITranslation
{
    public static Translation Create(TranslationKey key, DynamicSettings translations)
    {
        return new Translation(
            key,
            new TranslationForHttp(key.CreateETag(), new FileContentResult(System.Text.Encoding.UTF8.GetBytes(translations.Serialize()), "application/json")),
            translations.GetTranslationMapper());
    }

    public string Translate(string key)
    {
        // Per the IReadOnlyDictionary contract, a key absent from the map throws
        // KeyNotFoundException rather than returning null.
        return this.Mapper[key];
    }
}
