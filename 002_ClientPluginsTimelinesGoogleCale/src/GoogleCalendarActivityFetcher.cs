/*
 * Supplies a Google Calendar timeline's activities one day at a time, newest first. Enumerate
 * walks the day range backwards and turns each day number into local start and end times using the
 * current day-start shift. It asks GoogleCalendarImporter for that window's events and yields them
 * ordered by end time, latest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Runs lazily as an iterator, so the settings snapshot and the importer calls happen only as
    /// the caller enumerates. For example, startDate 10 and endDate 12 query days 12, 11 and 10 in
    /// that order, while a startDate above endDate yields nothing. The timeline must be a
    /// GoogleCalendarTimeline or the cast throws.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
        for (var date = endDate; date >= startDate; date--)
        {
            var events = googleCalendarImporter.GetEvents(
                ((GoogleCalendarTimeline)timeline).TimelineKey,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                ((GoogleCalendarTimeline) timeline).CalendarsToShow,
                date.AsStartDateTime(dayStartShift),
                date.AsEndDateTime(dayStartShift)
            );
            foreach (var evt in events.OrderByDescending(a => a.EndTime)) yield return evt;
        }
    }
}
