/*
 * A list of groups for one import that also tracks a default group and resolves an event's
 * category string to a group. Category groups are added as plain entries, while SetDefaultGroup
 * swaps the default in and out of the list, so only the latest default stays listed. GetGroup
 * needs SetDefaultGroup to have been called first; it matches the first listed category and
 * otherwise returns the default. MapOutlookColorToColor converts Outlook category color numbers
 * into the integer colors groups use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is first called, which makes GetGroup throw.
        /// </summary>
        Group _defaultGroup;
        public Group DefaultGroup
        {
            get
            {
                return _defaultGroup;
            }
        }

        /// <summary>
        /// The previous default is removed before the new one is appended at the end, so repeated
        /// calls for several calendars do not pile up old defaults in the list.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(_defaultGroup))
                this.Remove(_defaultGroup);

            _defaultGroup = defaultGroup;

            this.Add(_defaultGroup);
        }

        // http://msdn.microsoft.com/en-us/library/aa908826.aspx
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Only values 0–25 are mapped; any other value throws ArgumentOutOfRangeException.
            switch (outlookColor)
            {
                case 0: // Yellobr
                    return ColorHelper.RgbValuesToColor(251, 217, 123);
                case 1: // Orange
                    return ColorHelper.RgbValuesToColor(255, 205, 156);
                case 2: // Brown
                    return ColorHelper.RgbValuesToColor(251, 205, 206);
                case 3: // Grey
                    return ColorHelper.RgbValuesToColor(213, 213, 213);
                case 4: // Yellow
                    return ColorHelper.RgbValuesToColor(255, 251, 153);
                case 5: // Green
                    return ColorHelper.RgbValuesToColor(207, 247, 206);
                case 6: // Teal
                    return ColorHelper.RgbValuesToColor(156, 248, 248);
                case 7: // Blue
                    return ColorHelper.RgbValuesToColor(169, 203, 216);
                case 8: // Purple
                    return ColorHelper.RgbValuesToColor(245, 215, 252);
                case 9: // Pink
                    return ColorHelper.RgbValuesToColor(255, 205, 189);
                case 10: // Red
                    return ColorHelper.RgbValuesToColor(255, 153, 153);
                case 11: // Dark Yellow
                    return ColorHelper.RgbValuesToColor(255, 153, 0);
                case 12: // Dark Green
                    return ColorHelper.RgbValuesToColor(51, 204, 0);
                case 13: // Dark Teal
                    return ColorHelper.RgbValuesToColor(0, 204, 204);
                case 14: // Dark Blue
                    return ColorHelper.RgbValuesToColor(0, 102, 255);
                case 15: // Dark Purple
                    return ColorHelper.RgbValuesToColor(204, 102, 204);
                case 16: // Dark Pink
                    return ColorHelper.RgbValuesToColor(255, 102, 102);
                case 17: // Dark Red
                    return ColorHelper.RgbValuesToColor(255, 0, 0);
                case 18: // Dark Grey
                    return ColorHelper.RgbValuesToColor(119, 119, 119);
                case 19: // Black
                    return ColorHelper.RgbValuesToColor(102, 102, 102);
                case 20: // Dark Brown
                    return ColorHelper.RgbValuesToColor(204, 51, 0);
                case 21: // Maroon
                    return ColorHelper.RgbValuesToColor(153, 0, 51);
                case 22: // Steel
                    return ColorHelper.RgbValuesToColor(51, 102, 153);
                case 23: // Light Steel
                    return ColorHelper.RgbValuesToColor(102, 153, 255);
                case 24: // Slate
                    return ColorHelper.RgbValuesToColor(102, 102, 153);
                case 25: // Dark Slate
                    return ColorHelper.RgbValuesToColor(51, 51, 102);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Null or empty categories return the default group.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
                throw new Exception("You need to set default group calendar in options.");

            if(String.IsNullOrEmpty(categories))
                return DefaultGroup;

            // Only the first comma-separated category counts: "Work, Travel" resolves to "Work".
            // The match is exact and case-sensitive, and the first matching group in list order
            // wins.
            var category = categories.Split(',').First().Trim();
            var group = this.FirstOrDefault(g => g.DisplayName == category);

            // A category with no group of that name, for example one added after categories were
            // loaded, falls back to the default.
            if (group == null)
                group = DefaultGroup;

            return group;
        }
    }
}
