/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities, and lists the calendar folders a user can choose from. GetEvents attaches to a
 * running Outlook or starts one and builds one group per Outlook category. Then, for each
 * configured calendar, it narrows the items to the requested window, clips each event to that
 * window and groups it by its first category or by its title. GetAllCalendarFolders starts Outlook
 * and walks the folder tree through the recursive IterateFolders, collecting folders by item type
 * under names prefixed by their parents. Every member access goes through InvokeMemberEx, and COM
 * objects are released with Marshal.ReleaseComObject after use, the Outlook instance itself in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Colors;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns activities for events overlapping the from–to window across all given calendars.
        /// getNewGroup and getNewActivity are factories, so every group and activity comes from the
        /// caller. dayStartShift only affects which all-day events are kept.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Link to Outlook object model: http://msdn.microsoft.com/en-us/library/bb176616.aspx
            object outlook = null;
            // The outer try exists so the Outlook object is released even when a later COM call
            // throws.
            try
            {
                try
                {
                    // Create an instance of Outlook, or get the open one.
                    try
                    {
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        // A FileNotFoundException is rethrown unless its message carries that
                        // interface text; in that case it is logged and attaching is tried once
                        // more, and a second failure of that kind propagates.
                        if (!ex.Message.Contains("No such interface supported"))
                        {
                            throw;
                        }

                        ApplicationLog.WriteError(ex);

                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    // A COMException from either attach attempt means no running instance was
                    // reached, so a new Outlook instance is created instead.
                    ApplicationLog.WriteError(ex);
                    // There is no active open application for Outlook; create and open a new one.
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                var session = InvokeMemberEx(outlook, "Session", BindingFlags.GetProperty);
                var activities = new List<Activity>();
                var outlookGroups = new OutlookGroups();
                // The MAPI namespace serves categories and the default folder, while the session
                // serves lookups by folder id.
                var mapiNamespace = InvokeMemberEx(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");


                // Category loading is best effort: on a COMException, outlookGroups keeps whatever
                // was added before the failure, and events whose category has no group fall back
                // to the calendar's default group.
                try
                {
                    var categories = (System.Collections.IEnumerable)InvokeMemberEx(mapiNamespace, "Categories", BindingFlags.GetProperty);
                    foreach (var category in categories)
                    {
                        var group = getNewGroup();
                        // Name, key and source id all take the category name, because GetGroup
                        // later matches events on DisplayName.
                        group.DisplayName = InvokeMemberEx(category, "Name", BindingFlags.GetProperty).ToString();
                        group.DisplayKey = group.DisplayName;
                        // MapOutlookColorToColor throws ArgumentOutOfRangeException for colors
                        // outside 0–25; it is not a COMException, so it escapes this try and
                        // GetEvents.
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMemberEx(category, "Color", BindingFlags.GetProperty));
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }
                // Coarse pre-filter on overlap: items starting no later than to and ending no
                // earlier than from, with dates in the current culture's "g" format. For a
                // 9:00–17:00 window it asks for Start <= 17:00 and End >= 9:00; the loop below
                // rechecks with exact times.
                string restrictFilter = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";
                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null id selects the default folder through the MAPI namespace; otherwise
                    // the folder is looked up by id on the session.
                    var calendar = outlookCalendar.OutlookCalendarId == null
                        ? InvokeMemberEx(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9)
                        : InvokeMemberEx(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    var calendarItems = InvokeMemberEx(calendar, "Items", BindingFlags.InvokeMethod);
                    // Each calendar gets its own group, and SetDefaultGroup swaps out the previous
                    // calendar's one, so events without a matching category land in the group of
                    // the calendar they came from.
                    var calendarGroup = getNewGroup();
                    calendarGroup.DisplayName = outlookCalendar.Name;
                    calendarGroup.DisplayKey = calendarGroup.DisplayName;
                    calendarGroup.Color = outlookCalendar.Color;
                    calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    outlookGroups.SetDefaultGroup(calendarGroup);
                    // Sort and IncludeRecurrences are applied to the Items collection before
                    // Restrict is called, so the restricted set is built with those settings.
                    InvokeMemberEx(calendarItems, "Sort", BindingFlags.InvokeMethod, "Start", false);
                    InvokeMemberEx(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedItems = InvokeMemberEx(calendarItems, "Restrict", BindingFlags.InvokeMethod, restrictFilter);
                    var outlookEvent = InvokeMemberEx(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
                    // Title groups are keyed by lower-cased title and recreated for each calendar,
                    // so the same title in two calendars yields two separate groups.
                    var groups = new Dictionary<string, Group>();
                    while (outlookEvent != null)
                    {
                        // The UTC times are converted to local time so they compare directly with
                        // from and to.
                        var startTime = ((DateTime)InvokeMemberEx(outlookEvent, "StartUTC", BindingFlags.GetProperty)).ToLocalTime();
                        var endTime = ((DateTime)InvokeMemberEx(outlookEvent, "EndUTC", BindingFlags.GetProperty)).ToLocalTime();
                        var isAllDayEvent = (bool)InvokeMemberEx(outlookEvent, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed events are kept only if they overlap the window and have positive
                        // length, so zero-length items are dropped. All-day events are kept when
                        // their start, via FromUnshiftedDateTime, is not after from's start date
                        // under dayStartShift.
                        if ((!isAllDayEvent && startTime <= to && endTime >= from && startTime < endTime) ||
                            (isAllDayEvent && startTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
                        {
                            var eventTitle = InvokeMemberEx(outlookEvent, "Subject", BindingFlags.GetProperty).ToString();

                            var eventCategory = InvokeMemberEx(outlookEvent, "Categories", BindingFlags.GetProperty).ToString();
                            var location = InvokeMemberEx(outlookEvent, "Location", BindingFlags.GetProperty).ToString();
                            var eventId = InvokeMemberEx(outlookEvent, "GlobalAppointmentID", BindingFlags.GetProperty).ToString();
                            var eventDescription = InvokeMemberEx(outlookEvent, "Body", BindingFlags.GetProperty).ToString();
                            var activity = getNewActivity();
                            activity.SourceId = eventId;
                            // For a subject "Standup" and location "Room 2" this gives "Standup
                            // (Room 2)"; an empty location adds nothing.
                            activity.DisplayName = eventTitle + (string.IsNullOrEmpty(location) ? "" : (" (" + location + ")"));

                            var activityCategories = InvokeMemberEx(outlookEvent, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                            {
                                activity.Group = outlookGroups.GetGroup(activityCategories);
                            }
                            else
                            {
                                // The first event seen with a title fixes the group's casing and
                                // color; later events matching case-insensitively reuse that
                                // group.
                                if (!groups.ContainsKey(eventTitle.ToLower()))
                                {
                                    var newGroup = getNewGroup();
                                    newGroup.DisplayName = eventTitle;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(eventTitle);
                                    newGroup.SourceId = eventTitle;
                                    groups.Add(eventTitle.ToLower(), newGroup);
                                }

                                activity.Group = groups[eventTitle.ToLower()];
                            }

                            // Category "Work" with an empty body gives "Tags: Work", both present
                            // gives "Tags: Work" and the body on the next line, an empty category
                            // gives the body alone, and neither gives an empty string.
                            var description = string.IsNullOrEmpty(eventCategory) && string.IsNullOrEmpty(eventDescription) ? "" :
                                (string.IsNullOrEmpty(eventCategory) ? eventDescription : (string.IsNullOrEmpty(eventDescription) ? ("Tags: " + eventCategory) : ("Tags: " + eventCategory + Environment.NewLine + eventDescription)));
                            activity.TooltipDescription = description;
                            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
                            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);

                            // All-day events cover the whole requested window and are marked
                            // inactive instead of using their own times.
                            if (isAllDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed events are clipped to the window: an 8:00–10:00 event with
                                // a 9:00–17:00 window becomes 9:00–10:00.
                                activity.StartTime = from > startTime ? from : startTime;
                                activity.EndTime = to < endTime ? to : endTime;
                            }

                            activities.Add(activity);
                        }

                        // Each event is released before GetNext fetches the next one, so only one
                        // item is held at a time.
                        Marshal.ReleaseComObject(outlookEvent);
                        outlookEvent = InvokeMemberEx(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                    }

                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendar);
                }

                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(session);

                return activities.ToArray();
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Always creates Outlook through Activator without first trying to attach, and throws
        /// InvalidOperationException when the Outlook ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                var type = Type.GetTypeFromProgID("Outlook.Application");

                if (type == null)
                {
                    throw new InvalidOperationException("Unable to find Outlook application");
                }

                outlook = Activator.CreateInstance(type);
                object session = InvokeMemberEx(outlook, "Session", BindingFlags.GetProperty);
                object folders = InvokeMemberEx(session, "Folders", BindingFlags.GetProperty);

                var calendarFolders = new List<OutlookCalendarFolder>();
                // The walk starts with an empty parent name at level 0.
                IterateFolders(calendarFolders, "", folders, 0);

                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(folders);

                return calendarFolders;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Adds each folder whose DefaultItemType is 1 under a name joined to its parents with " -
        /// ". Recursion descends into such folders and into any folder at level 0 or 1 only.
        /// Example: root "Mailbox" (level 0) leads to child "Calendar" of type 1, named "Mailbox -
        /// Calendar"; a non-matching folder at level 2 is not searched further.
        /// </summary>
        private static void IterateFolders(List<OutlookCalendarFolder> calendarFolders, string parentName, object folder, int level)
        {
            object folderObject = InvokeMemberEx(folder, "GetFirst", BindingFlags.InvokeMethod);

            while (folderObject != null)
            {
                // A failure on one folder is logged and skipped, so the walk continues with its
                // siblings.
                try
                {
                    object folderType = InvokeMemberEx(folderObject, "DefaultItemType", BindingFlags.GetProperty);
                    object folderName = InvokeMemberEx(folderObject, "Name", BindingFlags.GetProperty);

                    switch ((int)folderType)
                    {
                        case 1:
                            object id = InvokeMemberEx(folderObject, "EntryID", BindingFlags.GetProperty);
                            calendarFolders.Add(new OutlookCalendarFolder()
                            {
                                Name = string.IsNullOrEmpty(parentName) ? folderName.ToString() :
                                    parentName + " - " + (folderName == null ? null : folderName.ToString()),
                                Id = id.ToString()
                            });
                            break;
                    }

                    object subFolders = InvokeMemberEx(folderObject, "Folders", BindingFlags.GetProperty);

                    if ((int)folderType == 1 || level <= 1)
                    {
                        IterateFolders(calendarFolders, string.IsNullOrEmpty(parentName) ? folderName.ToString() : parentName + " - " + (folderName == null ? null : folderName.ToString()), subFolders, level + 1);
                    }

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Releasing and advancing in finally moves to the next sibling whether or not
                    // this folder succeeded.
                    Marshal.ReleaseComObject(folderObject);
                    folderObject = InvokeMemberEx(folder, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Late-bound call through the target's runtime type, with invokeAttr choosing property
        /// get, set or method call; a null target throws NullReferenceException from GetType.
        /// </summary>
        private static object InvokeMemberEx(object target, string name, BindingFlags invokeAttr, params object[] args)
        {
            return target.GetType().InvokeMember(name, invokeAttr, null, target, args);
        }

    }
}
