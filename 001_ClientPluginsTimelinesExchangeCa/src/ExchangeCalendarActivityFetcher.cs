/*
 * Turns Office 365 calendar events into ManicTime activities for a range of days, working one day
 * at a time from the last day back to the first. For each day it works out the day's bounds from
 * the configured day start shift and fetches that window with ExchangeCalendarImporter.GetEvents.
 * The events go into a fresh ClientPluginDataSource and are read back sorted by end time. Each
 * event that overlaps the day becomes a new Activity with its own Group named after the subject,
 * and events flagged someday are dropped unless the query asks for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(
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
    public IEnumerable<Activity> Enumerate(
        Timeline timeline,
        int startDate,
        int endDate,
        string query,
        DefaultNodeBehavior defaultNodeBehavior
    )
    {
        // The settings are read once per enumeration, so every day in the range uses the same
        // shift.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // Enumerate is an iterator, so this cast, the credential update and all fetching run only
        // when the caller starts enumerating; a timeline of another type throws
        // InvalidCastException at that point.
        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
        if (exchangeTimeline.AccessToken != null)
            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

        // Days are walked newest first: startDate 3 and endDate 5 give days 5, 4, 3, and if
        // startDate exceeds endDate nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            var from = date.AsStartDateTime(dayStartShift);
            var to = date.AsEndDateTime(dayStartShift);
            var timelineDataSource = new ClientPluginDataSource();
            timelineDataSource.Put(from.GetSystemTimeTicks(), to.GetSystemTimeTicks(),
                ExchangeCalendarImporter.GetEvents(exchangeTimeline, () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline), from, to,
                    _office365CalendarService, _ipe.Decrypt, dayStartShift));
            var activities = timelineDataSource
                .GetCachedActivities(from.GetSystemTimeTicks(), to.GetSystemTimeTicks())
                .OrderBy(a => a.EndTime);

            foreach (IActivity activity in activities)
            {
                // An activity ending exactly at from, or starting exactly at to, is kept, because
                // only strictly earlier ends and strictly later starts are skipped.
                if (activity.EndTime.CompareTo(from) < 0
                    || activity.StartTime.CompareTo(to) > 0
                )
                {
                    continue;
                }
                bool someday = (bool)activity.GetProperty("Subject", String.Empty, "someday");
                // The query is checked only for flagged activities, and the match ignores case, so
                // a query of Someday lets them through.
                if (someday && !query.Contains("someday",StringComparison.CurrentCultureIgnoreCase))
                    continue;
                string name = (string)activity.GetProperty("Subject", String.Empty);
                // Each activity gets a new Group, so two events with the same subject still end up
                // in separate groups.
                Group group = _timelineEntityFactory.Create<Group>(timeline);
                group.Name = name;

                Activity trackedActivity = _timelineEntityFactory.Create<Activity>(timeline);
                trackedActivity.StartTime = activity.StartTime;
                trackedActivity.EndTime = activity.EndTime;
                trackedActivity.Group = group;
                yield return trackedActivity;
            }
        }
    }
}
