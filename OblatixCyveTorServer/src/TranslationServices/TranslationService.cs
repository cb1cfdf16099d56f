using System.Text;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.TranslationServices;

/// <summary>
/// Reads the translation files shipped with the program: Translations/{language}.json, key to text.
/// Texts under the root key "invoice" are left out unless merged back by MergeWithInvoiceTranslation.
/// </summary>
public class TranslationService
{
    public static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Translations");

    private const string InvoiceKey = "invoice";

    public TranslationKey GetTranslationKeyWithoutInvoice(string language)
    {
        // The key changes with the file's write time, so an edited file gets a new key.
        return new TranslationKey(language, File.GetLastWriteTimeUtc(GetPath(language)).Ticks, false);
    }

    public async Task<Translation> GetTranslationWithoutInvoice(string language, CancellationToken cancellationToken = default)
    {
        var key = GetTranslationKeyWithoutInvoice(language);
        var json = await File.ReadAllTextAsync(GetPath(language), cancellationToken).ConfigureAwait(false);
        // The key is taken before the file is read, so a write in between leaves the older key.
        return Translation.Create(key, new DynamicSettings(json).Delete(InvoiceKey));
    }

    public Translation MergeWithInvoiceTranslation(Translation translation)
    {
        var file = new DynamicSettings(File.ReadAllText(GetPath(translation.Key.Language)));
        // A file without an invoice section adds an empty one.
        var invoice = new InvoiceTranslation(InvoiceKey, file.Get<Dictionary<string, string>>(InvoiceKey) ?? []);
        // The merge starts from the served bytes, so only the invoice texts are read from the file
        // again.
        var merged = new DynamicSettings(Encoding.UTF8.GetString(translation.ForHttp.Content.FileContents))
            .Update(invoice.Key, invoice.Content);
        return Translation.Create(translation.Key with { WithInvoice = true }, merged);
    }

    private static string GetPath(string language) => Path.Combine(Folder, language + ".json");
}
