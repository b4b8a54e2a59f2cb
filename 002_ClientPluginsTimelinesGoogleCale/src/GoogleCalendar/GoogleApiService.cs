using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    public static class GoogleApiService
    {
        /// <summary>Per calendar id: its title, its colour from the colour definitions, and its events in the range as single events.</summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var calendars = await GetCalendarListAsync(service).ConfigureAwait(false);
            var groups = new List<CalendarEventGroup>();
            foreach (var calendarId in calendarIds)
            {
                var calendar = calendars.Items.FirstOrDefault(c => c.Id == calendarId);
                var color = calendar?.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var definition)
                    ? definition.Background
                    : calendar?.BackgroundColor;

                var events = new List<CalendarEvent>();
                string pageToken = null;
                do
                {
                    var request = service.Events.List(calendarId);
                    request.TimeMinDateTimeOffset = from;
                    request.TimeMaxDateTimeOffset = to;
                    request.SingleEvents = true;
                    request.PageToken = pageToken;
                    var page = await request.ExecuteAsync().ConfigureAwait(false);
                    events.AddRange(page.Items.Select(ToCalendarEvent));
                    pageToken = page.NextPageToken;
                } while (pageToken != null);

                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar?.Summary ?? calendarId,
                    Color = color != null ? ColorHelper.ToRgb(color) : 0,
                    CalendarEvents = events.ToArray()
                });
            }
            return groups.ToArray();
        }

        public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            return service.CalendarList.List().ExecuteAsync();
        }

        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            var colors = await service.Colors.Get().ExecuteAsync().ConfigureAwait(false);
            return colors.Calendar;
        }

        private static CalendarEvent ToCalendarEvent(Event item)
        {
            return new CalendarEvent
            {
                Id = item.Id,
                Summary = item.Summary,
                Location = item.Location,
                Description = item.Description,
                IsAllDay = item.Start.Date != null,
                StartTime = ToLocalTime(item.Start),
                EndTime = ToLocalTime(item.End)
            };
        }

        /// <summary>A time as local time; an all-day date as local midnight.</summary>
        private static DateTimeOffset ToLocalTime(EventDateTime time)
        {
            return time.Date != null
                ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
                : time.DateTimeDateTimeOffset.Value.ToLocalTime();
        }
    }
}
