/*
 * Caches translations per display language as a pair: one without invoice strings and one merged
 * with them. GetTranslationAsync reads the display language from the current settings snapshot and
 * then, under an async lock, reuses the cached pair or rebuilds both halves from the translation
 * service. Invalidate clears every entry, so the next call rebuilds. Entries otherwise expire
 * after an hour without use.
 */
namespace Oblatix.CyveTor.Server.TranslationServices;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;

public class TranslationCache
{
    private readonly TranslationService _translationService;
    private readonly GlobalAppSettings _appSettings;
    private readonly AsyncLock _syncRoot = new ();
    private readonly LruCache<string, (Translation NoInvoice, Translation Invoice)> _translationCache;

    public TranslationCache(TranslationService translationService, GlobalAppSettings appSettings)
    {
        _translationService = translationService;
        _appSettings = appSettings;
        _translationCache = new LruCache<string, (Translation NoInvoice, Translation Invoice)>(
            slidingExpiry: TimeSpan.FromHours(1));
    }

    public void Invalidate()
    {
        _translationCache.Clear();
    }

    public async Task<Translation> GetTranslationAsync(bool withInvoiceTranslation = false, CancellationToken cancellationToken = default)
    {
        var snapshot = _appSettings.GetSnapshot();
        var language = snapshot.GetDisplayLanguage();
        // The lock makes concurrent callers for the same language wait for one rebuild instead of
        // each fetching and storing its own pair.
        using (await _syncRoot.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // A cached pair is reused only while its no-invoice key still equals the service's
            // current key for that language, so a changed key forces a rebuild even before expiry.
            if (!_translationCache.TryGetValue(language, out var translations) || (translations.NoInvoice.Key != _translationService.GetTranslationKeyWithoutInvoice(language)))
            {
                var noInvoiceTranslation = await _translationService.GetTranslationWithoutInvoice(language, cancellationToken).ConfigureAwait(false);
                var invoiceTranslation = _translationService.MergeWithInvoiceTranslation(noInvoiceTranslation);
                translations = _translationCache[language] = (noInvoiceTranslation, invoiceTranslation);
            }

            return withInvoiceTranslation ? translations.Invoice : translations.NoInvoice;
        }
    }
}
