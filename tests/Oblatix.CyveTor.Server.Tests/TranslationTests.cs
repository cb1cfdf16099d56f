using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.TranslationServices;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class TranslationTests
{
    [Fact]
    public async Task EnglishTextIsFoundAndMissingKeyThrows()
    {
        await using var server = await RunningServer.StartAsync("setup");
        var service = server.App.Services.GetRequiredService<TranslationService>();

        // The text comes from the English file, and its key must equal the one the service
        // computes for "en".
        var translation = await service.GetTranslationWithoutInvoice("en");

        Assert.Equal("Authentication", translation.Translate("setup.authTitle"));
        Assert.Equal(service.GetTranslationKeyWithoutInvoice("en"), translation.Key);
        // A missing key throws rather than falling back to the key text.
        Assert.Throws<KeyNotFoundException>(() => translation.Translate("no.such.key"));
    }

    [Fact]
    public async Task CacheServesTheDisplayLanguageAndReloadsOnANewKey()
    {
        await using var server = await RunningServer.StartAsync();
        var cache = server.App.Services.GetRequiredService<TranslationCache>();

        var first = await cache.GetTranslationAsync(false, CancellationToken.None);
        // While the file is unchanged, the cache returns the very same instance.
        Assert.Same(first, await cache.GetTranslationAsync(false, CancellationToken.None));
        // Passing true gives a translation with a different key.
        Assert.NotEqual(first.Key, (await cache.GetTranslationAsync(true, CancellationToken.None)).Key);

        // Touching the write time alone is enough for the cache to load a new instance, and the
        // text stays the same.
        File.SetLastWriteTimeUtc(Path.Combine(AppContext.BaseDirectory, "Translations", "en.json"), DateTime.UtcNow);
        var reloaded = await cache.GetTranslationAsync(false, CancellationToken.None);

        Assert.NotSame(first, reloaded);
        Assert.Equal("Authentication", reloaded.Translate("setup.authTitle"));
    }

    [Fact]
    public async Task LanguagesListEnglish()
    {
        await using var server = await RunningServer.StartAsync();

        var languages = server.App.Services.GetRequiredService<LanguagesEnumerator>().GetAllLanguages();

        Assert.Contains(new LanguageModel("en", "English"), languages);
    }
}
