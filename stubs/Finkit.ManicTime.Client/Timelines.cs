// Stand-in for the host: timelines, their entities, registries and the helpers that timeline plug-ins use.
using System.Collections.Concurrent;
using System.Globalization;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(PluginSpec spec, string typeName, Func<string> getDisplayName)
    {
        public PluginSpec Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string DisplayName { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public ConcurrentDictionary<string, object> Properties { get; } = new();

        public string GetDisplayName() => string.IsNullOrEmpty(DisplayName) ? getDefaultDisplayName(this) : DisplayName;

        protected T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> create);
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity);
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string sourceTypeName);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }

    /// <summary>The host's registry of timeline types: creates timelines and their entities with what plug-ins registered.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        private readonly Dictionary<string, Func<Timeline>> _factories = new();
        private readonly Dictionary<string, Func<Activity>> _activityFactories = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory(string typeName, Func<Timeline> create) => _factories[typeName] = create;

        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity) => _activityFactories[typeName] = createActivity;

        public Timeline Create(string typeName, string sourceTypeName)
        {
            if (!_factories.TryGetValue(typeName, out var create))
                throw new InvalidOperationException($"No timeline factory registered for '{typeName}'");
            var timeline = create();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class, new()
        {
            var entity = typeof(T) == typeof(Activity) && _activityFactories.TryGetValue(timeline.TypeName, out var create)
                ? (T)(object)create()
                : new T();
            switch (entity)
            {
                case Activity activity:
                    activity.Timeline = timeline;
                    break;
                case Group group:
                    group.Timeline = timeline;
                    break;
            }
            return entity;
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; } = Guid.NewGuid().ToString("N");
        public Timeline Timeline { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public interface IActivity
    {
        DateTimeOffset StartTime { get; }
        DateTimeOffset EndTime { get; }
        object GetProperty(string name, object defaultValue);
        object GetProperty(string name, object defaultValue, string tag);
    }

    public class Activity : IActivity
    {
        public Timeline Timeline { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public Dictionary<string, object> Properties { get; } = new();

        /// <summary>The value stored under the property's name, or the default.</summary>
        public object GetProperty(string name, object defaultValue) =>
            Properties.TryGetValue(name, out var value) && value != null ? value : defaultValue;

        /// <summary>Whether the property's text holds the tag (as a word, in any case).</summary>
        public object GetProperty(string name, object defaultValue, string tag) =>
            Convert.ToString(GetProperty(name, defaultValue), CultureInfo.InvariantCulture)!
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Any(word => string.Equals(word.Trim('#', ',', '.', ':', ';'), tag, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    /// <summary>An activity of a timeline whose activities each belong to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders = null, Func<Group> groupCreator = null)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders ?? [];
        public Func<Group> GroupCreator { get; } = groupCreator;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior { Include, Exclude }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Shared.ManicTimeGrammar;

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Client.Main.Views;
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Client.Views.DayView;

    public class SourceType(string name, Func<string> getHelpTopicName, int order)
    {
        public string Name { get; } = name;
        public int Order { get; } = order;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetHelpTopicName { get; } = getHelpTopicName;
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> create);
    }

    /// <summary>The host's registry of source types and of what reads each timeline type.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;
        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> create) =>
            AddTimelineViewModelFactories[timelineTypeName] = create;
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public static class TimelineSource
    {
        public const string OutlookCalendarName = "ManicTime/OutlookCalendar";
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host has no translation tables here: a key stands for its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "HelpAddExchangeTimeline";
        public const string HelpAddGoogleTimeline = "HelpAddGoogleTimeline";
        public const string HelpAddOutlookTimeline = "HelpAddOutlookTimeline";
        public const string AuthenticationIssues = "AuthenticationIssues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects stored passwords. This stand-in stores a password as Base64 of its UTF-8 bytes.</summary>
    public interface IPE
    {
        string Decrypt(string stored);
    }

    public class Base64PE : IPE
    {
        public string Decrypt(string stored) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(stored));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines for the host; this stand-in keeps them in memory and stamps each save.</summary>
    public class TimelinesMessageClient
    {
        public ConcurrentDictionary<string, Timeline> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            Saved[timeline.TimelineKey] = timeline;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftingExtensions
    {
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            settings.Get<TimeSpan?>("DayStartShift") ?? TimeSpan.Zero;

        /// <summary>Start of the day with this day number (days since 0001-01-01), shifted by the day start.</summary>
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);

        /// <summary>The calendar date of the day that a shifted time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>Takes the day start shift off a shifted time.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    public static class DateTimeHelper
    {
        /// <summary>The date that an all-day time (midnight, not shifted) stands for.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class ClockExtensions
    {
        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Local ? time : time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + " - " + description;
    }
}

namespace Finkit.ManicTime.Shared.Colors
{
    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, the same for the same text.</summary>
        public static int GetRandomColor(string seed)
        {
            var hash = 17;
            foreach (var c in seed ?? "")
                hash = unchecked(hash * 31 + c);
            var random = new Random(hash);
            return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(random.Next(64, 256), random.Next(64, 256), random.Next(64, 256));
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>Colours as ints: 0xRRGGBB, or 0xAARRGGBB for ARGB.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        public static int ToRgb(string hex) => ToArgb(hex) & 0xFFFFFF;

        public static int ToArgb(string hex)
        {
            var digits = hex.TrimStart('#');
            var value = int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return digits.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static long GetSystemTimeTicks(this DateTime time) => time.ToUniversalTime().Ticks;

        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.FormatIso8601();
    }
}
