/*
 * Reads the signed-in user's calendar events for a date range, and the mailbox time-zone name,
 * from Microsoft Graph, using a bearer access token the caller supplies. Both methods send a GET
 * with a client from the injected factory and throw with the status and response body when the
 * call fails. GetCalendarItems keeps requesting pages until Graph returns no next link, then
 * returns every event it collected. GetCalendarTimeZoneSetting makes a single request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CyveTor.Office365Calendar.Models;

namespace CyveTor.Office365Calendar;

public class DataAccessApi
{


    private readonly IHttpClientFactory _httpClientFactory;

    public DataAccessApi(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
    {
        // Both times use the round-trip format, and the appended Z marks them as UTC.
        string url = $"https://graph.microsoft.com/v1.0/me/calendarview?startdatetime={from:O}Z&enddatetime={to:O}Z";
        var items = new List<CalendarItem>();
        do
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization =  new AuthenticationHeaderValue("Bearer", accessToken);

            // A new client is created and disposed on each request, and the factory manages the
            // underlying handlers.
            using var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.SendAsync(request, CancellationToken.None).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var status = response.StatusCode;
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // The response body is included so that the Graph error details reach the caller.
                throw new Exception($"Could not fetch calendar items. \nStatus Code: {status}. \nContent: {content}");
            }
            

            GetCalendarResponse? result = await response.Content.ReadFromJsonAsync<GetCalendarResponse?>().ConfigureAwait(false);
            if (result != null)
                items.AddRange(result.Value.DistinctBy(x=>x.Id));
            // A null body or a missing nextLink sets the url to null, which ends the loop.
            url = result?.NextPage;
        }
        while (url != null);

        return items.ToArray();
    }
    public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
    {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get,  $"https://graph.microsoft.com/v1.0/me/mailboxSettings/timezone");
        request.Headers.Authorization =  new AuthenticationHeaderValue("Bearer", accessToken);

        using var httpClient = _httpClientFactory.CreateClient();
        var response = await httpClient.SendAsync(request, CancellationToken.None).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            throw new Exception($"Could not get calendar settings. \nStatus Code: {status}. \nContent: {content}");
        }
            
        var result = await response.Content.ReadFromJsonAsync<Office365TimeZoneDto?>().ConfigureAwait(false);
        if (result!=null)
            return new Office365TimeZone(result.TimeZone);
        // Only a null JSON body reaches this point.
        throw new Exception($"Could not get calendar timezone setting");
    }

}
