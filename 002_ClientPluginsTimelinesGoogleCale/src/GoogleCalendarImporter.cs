/*
 * Reads events for the given calendars and time range from the calendar service and turns them
 * into activities. Each calendar becomes one group, and each event becomes an activity in that
 * group. Timed events are clipped to the range. An all-day event is kept only when it covers the
 * whole range, judged on day-start-shifted dates; it then spans the full range and is marked
 * inactive.
 */
#nullable enable
using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService _googleCalendarService = googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        // The call waits on the asynchronous fetch through Result, so the calling thread is held
        // until every calendar's events have arrived.
        var events = _googleCalendarService.GetCalendarEvents(timelineKey,from,to, calendarIds).Result;
        return events.SelectMany(g =>
        {
            var group = createGroup();
            group.SourceId = g.Id;
            group.DisplayName = g.Title;
            group.DisplayKey = group.DisplayName;
            group.Color = g.Color;
            // The day start shift comes from the current settings snapshot and is read once per
            // calendar.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            return g.CalendarEvents.Where(a =>
            {
                // Timed events always pass the filter; only all-day events are checked against the
                // range.
                if (!a.IsAllDay) return true;
                // An all-day event passes only if its start is at or before the start date of from
                // and its end is at or after the start date of to, so it must cover the whole
                // requested span.
                if (DateTimeHelper.FromUnshiftedDateTime(a.StartTime.DateTime) > from.AsStartDate(dayStartShift))
                    return false;
                return DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime) >= to.AsStartDate(dayStartShift);
            }).Select(a => 
            {
                var activity = createActivity();
                // The source id joins the group id, a fixed tag and the event id with tabs, so the
                // same event id in two calendars still gives distinct ids.
                activity.SourceId = $"{group.GroupId}\tGitlabActivity\t{a.Id}";
                activity.DisplayName = a.Summary+ (string.IsNullOrEmpty(a.Location) ? "": $" at {a.Location}") ;
                activity.Group = group;
                var description = a.Description;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                if (a.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // The event is clipped to the range: an event from 8:00 to 10:00, read for
                    // 9:00 to 12:00, becomes 9:00 to 10:00.
                    activity.StartTime = from > a.StartTime.DateTime
                        ? from
                        : a.StartTime.DateTime;
                    activity.EndTime = to < a.EndTime.DateTime
                        ? to
                        : a.EndTime.DateTime;
                }
                return activity;
            });
        }).ToArray();
    }
}
