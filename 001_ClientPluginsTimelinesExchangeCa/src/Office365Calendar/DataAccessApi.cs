/*
 * Reads a user's calendars, one calendar's events within a time window, and the mailbox time zone
 * from Microsoft Graph over HTTP. DataAccessApi builds each relative URL and passes it with the
 * bearer token to GraphApiClient. Get sends one GET and deserializes the JSON answer. GetAllPages
 * calls Get for each page and follows the page's next link until there is none. All requests of
 * one DataAccessApi go through its single HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.ApiClients;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// The calendar calls of Microsoft Graph v1.0. The address is the setting GRAPH_BASE_ADDRESS
    /// (an environment variable), by default the public one.
    /// </summary>
    public class DataAccessApi
    {
        /// <summary>
        /// Relative URLs such as "me/calendars" resolve against this base only because it ends in
        /// "/"; without that slash the segment "v1.0" would be replaced, so a value set in
        /// GRAPH_BASE_ADDRESS needs the slash too. The 60 second timeout applies to each request,
        /// so to each page separately.
        /// </summary>
        private readonly GraphApiClient client = new(new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("GRAPH_BASE_ADDRESS") ?? "https://graph.microsoft.com/v1.0/"),
            Timeout = TimeSpan.FromSeconds(60),
        });

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            await client.GetAllPages<Office365CalendarData>(accessToken, "me/calendars").ToArrayAsync().ConfigureAwait(false);

        /// <summary>
        /// Nothing is sent until the caller enumerates, and each further page is fetched as
        /// enumeration reaches it. Escaping keeps characters such as "/" or "+" of an id inside one
        /// path segment.
        /// </summary>
        public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime start, DateTime end) =>
            client.GetAllPages<CalendarItem>(accessToken,
                $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={ToUtcText(start)}&endDateTime={ToUtcText(end)}");

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            client.Get<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");

        /// <summary>
        /// Unspecified times are taken as local and Utc times are kept, so 09:30 local at UTC+2
        /// becomes "...T07:30:00Z"; the invariant culture fixes the digits and separators.
        /// </summary>
        private static string ToUtcText(DateTime time) =>
            time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
}

namespace ManicTime.Office365Calendar.ApiClients
{
    public class GraphApiClient(HttpClient http)
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        public async Task<T> Get<T>(string accessToken, string url, CancellationToken cancellationToken = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Graph answered {(int)response.StatusCode} ({response.ReasonPhrase}) to {url}", null, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the result pages through their next links.
        /// </summary>
        public async IAsyncEnumerable<T> GetAllPages<T>(string accessToken, string url, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Only the first URL is relative; the next links are absolute, and HttpClient sends an
            // absolute URL as it is, without the base address.
            while (url != null)
            {
                var page = await Get<GraphPage<T>>(accessToken, url, cancellationToken).ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                url = page.NextLink;
            }
        }

        private class GraphPage<T>
        {
            public T[] Value { get; set; } = [];

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
