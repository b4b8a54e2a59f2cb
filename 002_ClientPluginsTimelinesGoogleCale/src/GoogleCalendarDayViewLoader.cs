/*
 * Loads Google Calendar events for the day view without blocking the caller. BeginLoad queues one
 * background work item that fetches each timeline's events for the requested local time window
 * through GoogleCalendarImporter. It reports each timeline separately through the completion
 * callback, so that callback runs on the worker thread and may be called several times.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // A one-entry dictionary per timeline lets each result reach the view as
                        // soon as that timeline finishes, carrying its events, an empty folder
                        // array and null for the last result argument.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(
                            googleCalendarImporter.GetEvents(
                                ((GoogleCalendarTimeline) a).TimelineKey,
                                () => timelineEntityFactory.Create<Group>(timeline),
                                () => timelineEntityFactory.Create<Activity>(timeline),
                                ((GoogleCalendarTimeline) a).CalendarsToShow,
                                fromLocalTime,
                                toLocalTime
                            ),
                            new Folder[0],
                            null)), null);
                    }
                    catch (Exception e)
                    {
                        // A failing timeline is reported with a null result and its exception, and
                        // the loop then moves on to the next timeline.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult) null), e);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the per-timeline handling report every requested timeline with
                // a null result, together with the exception.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), e);
            }
        });
    }
}
