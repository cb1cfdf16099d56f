using System.Net.Http.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace CyveTor.Server.Plugins.WebSource.DataAccess;

/// <summary>
/// Reads a web source: GET of its URL with the window as <c>from</c> and <c>to</c> (local times,
/// ISO 8601), answered with <see cref="WebSourceData" /> as JSON.
/// </summary>
public class DataAccessApi(IHttpClientFactory httpClientFactory)
{
    public async Task<WebSourceData?> GetWebSourceData(string url, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        var query = new Dictionary<string, string?> { ["from"] = from.ToString("s"), ["to"] = to.ToString("s") };
        using var httpClient = httpClientFactory.CreateClient();
        using var response = await httpClient.GetAsync(QueryHelpers.AddQueryString(url, query), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"The web source answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<WebSourceData>(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws, with a message for the user, when the URL does not serve web source data.
    /// </summary>
    public async Task TestConnection(string url, CancellationToken cancellationToken)
    {
        var today = DateTime.Today;
        _ = (await GetWebSourceData(url, today, today.AddDays(1), cancellationToken).ConfigureAwait(false))?.Activities
            ?? throw new InvalidOperationException("The web source sent no data.");
    }
}
