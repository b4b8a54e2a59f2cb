using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    // This is the main timeline presented by the plugin.
    // It derives from Timeline which provides several Properties/Methods to extend/expose features
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        /// Each value is stored in the base Properties dictionary under the property's name, so
        /// renaming a property changes its storage key.
        /// </summary>
        public int Color { get => GetPropertyValueOrDefault<int>(nameof(Color)); set => Properties[nameof(Color)] = value; }  // Store Color per timeline instance
        public string AccessToken { get => GetPropertyValueOrDefault<string>(nameof(AccessToken)); set => Properties[nameof(AccessToken)] = value; }  // Store AccessToken per timeline instance
        /// <summary>
        /// This is kept as int[], while Office365Authentication works with byte[], so callers must
        /// convert between the two.
        /// </summary>
        public int[] SerializedTokenCache { get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache)); set => Properties[nameof(SerializedTokenCache)] = value; }  // Store SerializedTokenCache per timeline instance
        public string ValidUntilUtc { get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc)); set => Properties[nameof(ValidUntilUtc)] = value; }  // Store ValidUntilUtc per timeline instance
        /// <summary>
        /// Records which serializer produced SerializedTokenCache; Office365Authentication always
        /// writes "MsalV3".
        /// </summary>
        public string SerializedTokenCacheFormat { get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat)); set => Properties[nameof(SerializedTokenCacheFormat)] = value; }  // Store SerializedTokenCacheFormat per timeline instance
        public string ExchangeCalendarId { get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId)); set => Properties[nameof(ExchangeCalendarId)] = value; }  // Store ExchangeCalendarId per timeline instance
        /// <summary>
        /// Holds several calendar ids, alongside the single ExchangeCalendarId.
        /// </summary>
        public string[] SelectedCalendars { get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars)); set => Properties[nameof(SelectedCalendars)] = value; }  // Store SelectedCalendars per timeline instance
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
