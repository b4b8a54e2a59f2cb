/*
 * Turns calendar entries for a date range into activities for an Exchange calendar timeline,
 * reading them either from a legacy Exchange account with a stored password or from Office 365
 * with an access token. GetEvents picks the source, fetches one extra day on each side of the
 * range, and hands the raw items to one of two parsers. Both parsers build a display name from
 * subject, location and categories, attach a group, and show all-day events as inactive activities
 * spanning the whole requested range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Password credentials win over an access token: the legacy path runs only when both
        /// Password and AccountAddress are present. A Password without AccountAddress falls through
        /// to the token check, and with neither source an exception is thrown.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue("Password", out var encryptedPassword))
            {
                if (timeline.Properties.TryGetValue("AccountAddress", out var accountAddress))
                {
                    // The fetch window is widened by one day each way, so items that begin before
                    // from or end after to still arrive; the parsers then filter or clip them to
                    // the range.
                    var exchangeCalendarItems = ExchangeCalendarService.GetCalendarItems(
                        (string)accountAddress,
                        decryptPassword((string)encryptedPassword),
                        from.AddDays(-1),
                        to.AddDays(1)
                    );
                    return ParseCalendarItems(getNewActivity, getNewGroup, exchangeCalendarItems.ToArray(), from, to,
                        dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                // Both async calls are blocked on with .Result, so this method waits synchronously
                // for the Office 365 responses.
                var calendarsWithItems = office365CalendarService
                    .GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync()
                    .Result;
                var office365TimeZone = office365CalendarService.GetTimezoneSetting(timeline).Result;
                // With no calendars selected, every calendar is shown under the same default group
                // instead of one named and coloured after it.
                var emptyFilter = timeline.SelectedCalendars.IsNullOrEmpty();
                return ParseOffice365CalendarItems(getNewActivity, getNewGroup, calendarsWithItems, from, to,
                    dayStartShift, office365TimeZone, emptyFilter);
            }

            throw new Exception("No email or access token exchange timeline source");
        }

        private static Activity[] ParseOffice365CalendarItems(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timezone, bool emptyFilter)
        {
            // Item times are read in the mailbox time zone reported by Office 365;
            // FindSystemTimeZoneById throws if that id is not known on this machine.
            var office365TimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezone.TimeZone);
            var activities = new List<Activity>();

            foreach (var calendarWithItems in calendarItems)
            {
                // A fresh group is created for each calendar even in the default case, each filled
                // with the same default values.
                var group = emptyFilter? getNewGroup().MapDefaultGroup(): getNewGroup().MapGroup(calendarWithItems.CalendarData.Name, calendarWithItems.CalendarData.Color);
                var eventItems = calendarWithItems.Items;
                for (var i = 0; i < eventItems.Length; i++)
                {
                    var item = eventItems[i];
                    // An all-day item is kept only when its start equals the shifted start of the
                    // requested range, so it is not listed again on the neighbouring days pulled
                    // in by the widened fetch.
                    if (item.IsAllDay)
                    {
                        if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        {
                            continue;
                        }
                    }

                    // GetTimes gets the range shifted by the day start; for timed items a null
                    // result drops the item, while all-day items ignore the result.
                    var times = CalendarItemService.GetTimes(item, office365TimeZone, from.GetShiftedTime(dayStartShift),
                        to.GetShiftedTime(dayStartShift));
                    if (item.IsAllDay == false)
                    {
                        if (times == null)
                        {
                            continue;
                        }
                    }

                    var activity = getNewActivity();
                    activity.SourceId = item.Id;
                    // Example: subject Standup, location Room 4 and categories Work and Team give
                    // "Standup (Room 4) [Work, Team]"; an empty location or category list adds
                    // nothing.
                    activity.DisplayName = item.Subject +
                                           (!string.IsNullOrEmpty(item.Location?.DisplayName)
                                               ? " (" + item.Location.DisplayName + ")"
                                               : "") +
                                         (item.Categories != null && item.Categories.Count > 0
                                               ? " [" + string.Join(", ", item.Categories) + "]"
                                               : "");
                    var subject = item.Subject;
                    activity.Properties["Subject"] = subject;

                    if (item.IsAllDay == false)
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }
                    else
                    {
                        // All-day items cover the whole unshifted range and are marked inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }

                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                    activity.Group = group;
                    activities.Add(activity);
                }
            }
            return activities.ToArray();
        }
        
        /// <summary>
        /// Fills the group as the shared Other Calendars group in green; the fixed SourceId gives
        /// every calendar the same group key.
        /// </summary>
        private static Group MapDefaultGroup(this Group group)
        {
            group.DisplayName = "Other Calendars";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(0, 255, 0);
            group.SourceId = "Other Calendars";
            return group;
        }
        
        private static Group MapGroup(this Group group, string calendarName, string color)
        {
            group.DisplayName = calendarName;
            group.DisplayKey = group.DisplayName;
            // A calendar without a colour falls back to the same green as the default group;
            // SourceId is the calendar name, so two calendars with the same name share a key.
            group.Color = color != null? ColorHelper.ToRgb(color): ColorHelper.RgbValuesToColor(0, 255, 0);
            group.SourceId = calendarName;
            return group;
        }
        
        private static Activity[] ParseCalendarItems(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // All legacy Exchange items share this one None group, created once per call.
            var group = getNewGroup();
            group.DisplayName = "None";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(0, 255, 0);
            group.SourceId = "None";

            var activities = new List<Activity>();

            for (var i = 0; i < calendarItems.Length; i++)
            {
                var item = calendarItems[i];
                if (item.IsAllDayEvent)
                {
                    // Same all-day rule as the Office 365 path, comparing against the item start
                    // converted with ToClockLocalTime.
                    if (from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime())
                    {
                        continue;
                    }
                }

                var activity = getNewActivity();
                activity.SourceId = item.ItemId.Id;
                activity.DisplayName = item.Subject + 
                                  (string.IsNullOrEmpty(item.Location)? "": " (" + item.Location + ")") +
                                  (item.Categories == null || item.Categories.Length == 0? "": " [" + string.Join(", ", item.Categories) + "]");

                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are clipped to the unshifted requested range: with from at 09:00
                    // and an item from 08:30 to 09:30, the activity runs from 09:00 to 09:30.
                    activity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    activity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }

                var subject = item.Subject;
                activity.Properties["Subject"] = subject;
                
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.Group = group;
                activities.Add(activity);
            }
            return activities.ToArray();
        }
    }
}
