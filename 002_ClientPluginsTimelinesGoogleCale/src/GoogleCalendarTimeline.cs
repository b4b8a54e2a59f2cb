/*
 * Timeline subtype that keeps a group color and the calendars to show in the inherited Properties
 * dictionary, reading each back with a default when unset.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarTimeline : Timeline
	{
		public int GroupColor
		{
			// The literal key matches what nameof(GroupColor) would give, so both properties store
			// under their own names.
			get { return GetPropertyValueOrDefault<int>("GroupColor"); }
			set { Properties["GroupColor"] = value; }
		}

		public string[] CalendarsToShow
		{
			get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
			set { Properties[nameof(CalendarsToShow)] = value; }
		}

		public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, System.Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName)
			: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
