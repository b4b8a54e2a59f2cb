/*
 * Stores the Outlook calendar timeline's settings in the base Timeline's Properties dictionary,
 * each under its property's name.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        // When no value is stored, a new empty list is stored and returned, so items the caller
        // adds persist in Properties.
        get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)) ?? (OutlookCalendars = new List<OutlookCalendar>());
        set => Properties[nameof(OutlookCalendars)] = value;
    }

    public bool UseCategories
    {
        // A missing flag is stored as false on its first read.
        get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? (UseCategories = false);
        set => Properties[nameof(UseCategories)] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) :
        base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
