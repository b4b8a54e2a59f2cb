// Stand-in for the Google Calendar v3 client, which no registry serves: only the members the plug-in calls.
// Requests go through the service's HTTP client, so the user's credential authorizes them, to Google's
// address unless GOOGLE_CALENDAR_BASE_URL is set.
using System.Globalization;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Colors = new ColorsResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override IList<string> Features => Array.Empty<string>();
        public override string Name => "calendar";
        public override string BaseUri =>
            (Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL") ?? "https://www.googleapis.com/calendar/v3/").TrimEnd('/') + "/";
        public override string BasePath => "calendar/v3/";
        public override string BatchUri => BaseUri + "batch";
        public override string BatchPath => "batch/calendar/v3";

        public virtual CalendarListResource CalendarList { get; }
        public virtual ColorsResource Colors { get; }
        public virtual EventsResource Events { get; }

        internal async Task<T> GetAsync<T>(string relativeUrl)
        {
            using var response = await HttpClient.GetAsync(BaseUri + relativeUrl).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new GoogleApiException(Name, $"Google Calendar answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}") { HttpStatusCode = response.StatusCode };
            return Serializer.Deserialize<T>(body);
        }
    }

    public class CalendarListResource(CalendarService service)
    {
        public ListRequest List() => new(service);

        public class ListRequest(CalendarService service)
        {
            public Task<Data.CalendarList> ExecuteAsync() => service.GetAsync<Data.CalendarList>("users/me/calendarList");
        }
    }

    public class ColorsResource(CalendarService service)
    {
        public GetRequest Get() => new(service);

        public class GetRequest(CalendarService service)
        {
            public Task<Data.Colors> ExecuteAsync() => service.GetAsync<Data.Colors>("colors");
        }
    }

    public class EventsResource(CalendarService service)
    {
        public ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest(CalendarService service, string calendarId)
        {
            public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
            public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
            public bool? SingleEvents { get; set; }
            public string PageToken { get; set; }

            public Task<Data.Events> ExecuteAsync()
            {
                var query = new List<string>();
                if (TimeMinDateTimeOffset.HasValue)
                    query.Add("timeMin=" + Uri.EscapeDataString(TimeMinDateTimeOffset.Value.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)));
                if (TimeMaxDateTimeOffset.HasValue)
                    query.Add("timeMax=" + Uri.EscapeDataString(TimeMaxDateTimeOffset.Value.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)));
                if (SingleEvents.HasValue)
                    query.Add("singleEvents=" + (SingleEvents.Value ? "true" : "false"));
                if (PageToken != null)
                    query.Add("pageToken=" + Uri.EscapeDataString(PageToken));
                return service.GetAsync<Data.Events>("calendars/" + Uri.EscapeDataString(calendarId) + "/events?" + string.Join("&", query));
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Newtonsoft.Json;

    public class CalendarList
    {
        [JsonProperty("items")] public IList<CalendarListEntry> Items { get; set; } = new List<CalendarListEntry>();
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("colorId")] public string ColorId { get; set; }
        [JsonProperty("backgroundColor")] public string BackgroundColor { get; set; }
    }

    public class Colors
    {
        [JsonProperty("calendar")] public IDictionary<string, ColorDefinition> Calendar { get; set; } = new Dictionary<string, ColorDefinition>();
    }

    public class ColorDefinition
    {
        [JsonProperty("background")] public string Background { get; set; }
        [JsonProperty("foreground")] public string Foreground { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")] public IList<Event> Items { get; set; } = new List<Event>();
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("location")] public string Location { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("start")] public EventDateTime Start { get; set; }
        [JsonProperty("end")] public EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>The date, "yyyy-mm-dd", of an all-day event.</summary>
        [JsonProperty("date")] public string Date { get; set; }

        [JsonProperty("dateTime")] public string DateTimeRaw { get; set; }

        [JsonIgnore]
        public DateTimeOffset? DateTimeDateTimeOffset =>
            DateTimeRaw == null ? null : DateTimeOffset.Parse(DateTimeRaw, CultureInfo.InvariantCulture);
    }
}
