using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>Reads calendars, calendar views and the mailbox time zone from Microsoft Graph.</summary>
    public class DataAccessApi
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly string _baseUrl =
            (Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0/").TrimEnd('/') + "/";

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            var page = await Get<Page<Office365CalendarData>>(accessToken, _baseUrl + "me/calendars", null).ConfigureAwait(false);
            return page.Value.ToArray();
        }

        /// <summary>The items of one calendar in the range, in the mailbox time zone, following the next-page links.</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var url = _baseUrl + "me/calendars/" + Uri.EscapeDataString(calendarId) + "/calendarView"
                      + "?startDateTime=" + Uri.EscapeDataString(from.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))
                      + "&endDateTime=" + Uri.EscapeDataString(to.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            while (url != null)
            {
                var page = await Get<Page<CalendarItem>>(accessToken, url, timeZone.TimeZone).ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                url = page.NextLink;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            return Get<Office365TimeZone>(accessToken, _baseUrl + "me/mailboxSettings", null);
        }

        private static async Task<T> Get<T>(string accessToken, string url, string preferTimeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (preferTimeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{preferTimeZone}\"");
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Graph answered {(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        private class Page<T>
        {
            [JsonPropertyName("value")]
            public List<T> Value { get; set; } = new List<T>();

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }

    public static class CalendarItemService
    {
        /// <summary>The item's times, given in the mailbox time zone, as local times clipped to the range; null when it lies outside.</summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
            if (end <= from || start >= to)
                return null;

            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>ARGB of the colour shown for a calendar that has none.</summary>
        public static int Get()
        {
            return unchecked((int)0xFF0078D4);
        }
    }
}
