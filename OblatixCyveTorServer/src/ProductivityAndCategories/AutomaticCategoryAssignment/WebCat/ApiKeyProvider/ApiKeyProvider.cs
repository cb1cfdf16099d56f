namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public interface IWebCatApiKeyProvider
{
    Task<string?> GetApiKeyAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The key of the setting WebCat:ApiKey, if any.
/// </summary>
public class ApiKeyProvider(IConfiguration configuration) : IWebCatApiKeyProvider
{
    public Task<string?> GetApiKeyAsync(CancellationToken cancellationToken) => Task.FromResult(configuration["WebCat:ApiKey"]);
}

/// <summary>
/// The key of the registered provider, asked for once.
/// </summary>
public class CacheWebCatApiKeyProvider(IWebCatApiKeyProvider provider) : IWebCatApiKeyProvider
{
    private Task<string?>? _apiKey;

    public Task<string?> GetApiKeyAsync(CancellationToken cancellationToken) => _apiKey ??= provider.GetApiKeyAsync(cancellationToken);
}
