/*
 * Loads Outlook calendar events for a day-view range on a background work item and reports each
 * timeline separately. BeginLoad returns at once. The queued work imports fromLocalTime to
 * toLocalTime for each timeline through OutlookCalendarImporter, using entity factories bound to
 * that timeline. It calls onLoadComplete with a one-entry dictionary each time, so the callback
 * can run several times, on the worker thread rather than the caller's.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // A timeline of any other type throws here, and the inner catch reports
                        // it.
                        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                        onLoadComplete(new[] { timeline }.ToDictionary(
                            a => a,
                            a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                outlookCalendarTimeline.OutlookCalendars,
                                outlookCalendarTimeline.UseCategories,
                                () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                fromLocalTime,
                                toLocalTime,
                                globalAppSettings.GetSnapshot().GetDayStartShift()))), null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        // One timeline's failure is logged and reported as a null result with its
                        // exception, and the loop goes on to the next timeline.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult?)null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // Reports null for every key, including timelines already passed to
                // onLoadComplete, so a timeline can be reported twice.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult?)null), ex);
            }
        });
    }
}
