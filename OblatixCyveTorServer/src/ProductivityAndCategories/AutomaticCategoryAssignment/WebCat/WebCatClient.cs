using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;

public record CategoryModel(int Id, string Name, string TranslationKey, string? ProductivityType, string Color);

public record GetCategoriesResponseContent(List<CategoryModel> Categories);

public record GetCategoriesResponse(string ETag, GetCategoriesResponseContent Content);

public record GetGroupsRequestGroupModel(string Name, string Type, string? OperatingSystem, string? ProcessName);

public record GetGroupsResponseGroupModel(string Name, string Type, string? OperatingSystem, string? ProcessName, int CategoryId);

/// <summary>
/// The WebCat categorisation service at the address of the setting WebCat:Url: GET categories
/// gives its category list with an ETag, POST groups gives a category for each group sent.
/// With no address set nothing is fetched.
/// </summary>
public class WebCatClient(IConfiguration configuration, CacheWebCatApiKeyProvider apiKeyProvider, ILogger<WebCatClient> logger)
{
    /// <summary>
    /// One shared client for all calls, so connections are reused.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<GetCategoriesResponse?> GetCategoriesAsync(CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, "categories", null, cancellationToken).ConfigureAwait(false);
        if (request == null)
        {
            return null;
        }

        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws before the body is read.
        var content = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<GetCategoriesResponseContent>(JsonOptions, cancellationToken).ConfigureAwait(false);
        // Without an ETag header, the tag is an empty string.
        return new GetCategoriesResponse(response.Headers.ETag?.Tag ?? "", content!);
    }

    public async IAsyncEnumerable<GetGroupsResponseGroupModel> GetGroupsAsync(GetGroupsRequestGroupModel[] groups,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Post, "groups", groups, cancellationToken).ConfigureAwait(false);
        if (request == null)
        {
            yield break;
        }

        // Reading only the headers first lets groups be yielded as they arrive, rather than after
        // the whole body is read.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var stream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await foreach (var group in JsonSerializer.DeserializeAsyncEnumerable<GetGroupsResponseGroupModel>(stream, JsonOptions, cancellationToken).ConfigureAwait(false))
        {
            // Null entries in the response array are skipped.
            if (group != null)
            {
                yield return group;
            }
        }
    }

    private async Task<HttpRequestMessage?> CreateRequestAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var url = configuration["WebCat:Url"];
        if (string.IsNullOrEmpty(url))
        {
            logger.LogWarning("No WebCat:Url is set; the categorisation service is not called.");
            return null;
        }

        // Trailing slashes on the address are trimmed: "base/" with the path "groups" gives
        // "base/groups".
        var request = new HttpRequestMessage(method, url.TrimEnd('/') + "/" + path) { Content = body == null ? null : JsonContent.Create(body, options: JsonOptions) };
        var apiKey = await apiKeyProvider.GetApiKeyAsync(cancellationToken).ConfigureAwait(false);
        // Without a key, the request is sent with no key header.
        if (apiKey != null)
        {
            request.Headers.Add("X-Api-Key", apiKey);
        }

        return request;
    }
}
