/*
 * Loads Office 365 calendar events for a day view window in the background and returns them as a
 * DayViewLoadResult. Only the first timeline in the dictionary is used, and its timestamp value is
 * ignored. The whole window is fetched with a single ExchangeCalendarImporter.GetEvents call,
 * cached in a new ClientPluginDataSource, and read back sorted by start time. The events are then
 * copied into activities, each with its own Group named by subject. Success and failure both end
 * in onLoadComplete, which receives either the results or the timeline mapped to null together
 * with the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalendarService,
        IPE ipe,
        GlobalAppSettings globalAppSettings
    )
    {
        _timelineEntityFactory = timelineEntityFactory;
        _office365CalendarService = office365CalendarService;
        _ipe = ipe;
        _globalAppSettings = globalAppSettings;
        _credentials = credentials;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete
    )
    {
        // All the work runs inside the queued delegate, so BeginLoad returns no result and the
        // caller learns the outcome only through onLoadComplete.
        ThreadHelper.QueueUserWorkItem(() =>
            {
                // This list is built before the try so that the catch can still report the
                // timeline when the cast or the fetch below fails.
                var timelines = new List<Timeline> { timelinesWithTimestamps.Keys.First() };
                try
                {
                    var timeline = (ExchangeCalendarTimeline)timelines[0];
                    if (timeline.AccessToken != null)
                        _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

                    var timelineDataSource = new ClientPluginDataSource();
                    // Unlike the activity fetcher, this loader does not split the window into
                    // days: fromLocalTime and toLocalTime are passed straight through, and the day
                    // start shift is only handed on to the importer.
                    timelineDataSource.Put(fromLocalTime.GetSystemTimeTicks(), toLocalTime.GetSystemTimeTicks(),
                        ExchangeCalendarImporter.GetEvents(timeline, () => _timelineEntityFactory.Create<Group>(timeline),
                            () => _timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime,
                            _office365CalendarService, _ipe.Decrypt, _globalAppSettings.GetSnapshot().GetDayStartShift()));
                    Activity[] activities = timelineDataSource
                        .GetCachedActivities(
                            fromLocalTime.GetSystemTimeTicks(),
                            toLocalTime.GetSystemTimeTicks()
                        )
                        .OrderBy(c => c.StartTime)
                        .ToArray();

                    var allLoadResults =
                        new Dictionary<Timeline, DayViewLoadResult>();

                    var trackedActivities = new List<Activity>();

                    foreach (var activity in activities)
                    {
                        // This uses the same inclusive overlap test as the fetcher, but with no
                        // someday filter, so flagged events are shown here.
                        if (activity.EndTime.CompareTo(fromLocalTime) < 0
                            || activity.StartTime.CompareTo(toLocalTime) > 0)
                        {
                            continue;
                        }
                        
                        string name = (string)activity.GetProperty("Subject", String.Empty);

                        Group group = _timelineEntityFactory.Create<Group>(timelines[0]);
                        group.Name = name;

                        Activity trackedActivity = _timelineEntityFactory.Create<Activity>(timelines[0]);
                        trackedActivity.StartTime = activity.StartTime;
                        trackedActivity.EndTime = activity.EndTime;
                        trackedActivity.Group = group;

                        trackedActivities.Add(trackedActivity);
                    }

                    var loadResult = new DayViewLoadResult(
                        trackedActivities.ToArray(),
                        [],
                        groupCreator: null
                    );
                    allLoadResults[timelines[0]] = loadResult;
                    
                    onLoadComplete(allLoadResults, null);
                }
                catch (Exception e)
                {
                    // The timeline maps to null, so the callback still receives an entry for it
                    // alongside the exception.
                    onLoadComplete(timelines.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
                }

            }
        );
    }
}
