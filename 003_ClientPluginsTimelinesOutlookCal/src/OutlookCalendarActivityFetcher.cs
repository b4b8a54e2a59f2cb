/*
 * Produces a timeline's activities from its Outlook calendars, one day at a time and newest day
 * first. Enumerate casts the timeline to OutlookCalendarTimeline and reads the day-start shift
 * once. For each date it asks OutlookCalendarImporter for the events between that day's shifted
 * start and end, passing factories that create groups and activities bound to this timeline.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        #region Fields

        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        #endregion

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            var currentDate = endDate;
            // Both ends are inclusive: endDate 5 and startDate 3 query days 5, 4 and 3. A
            // startDate after endDate yields nothing.
            while (currentDate >= startDate)
            {
                // Because this is an iterator, each day is imported only when the consumer asks
                // for more, and stopping early skips the remaining days.
                var events = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    currentDate.AsStartDateTime(dayStartShift),
                    currentDate.AsEndDateTime(dayStartShift),
                    dayStartShift);
                // Within one day, the event with the latest end time comes first, so the whole
                // sequence runs backwards in time.
                foreach (var a in events.OrderByDescending(a => a.EndTime))
                    yield return a;
                currentDate -= 1;
            }
        }
    }
}
