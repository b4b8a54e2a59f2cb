// Stand-in for the host: the client side of timeline plug-ins (timeline sources, menus, import, start-up services).
using Finkit.ManicTime.Client.Configuration;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.TimelineMenu;
using Finkit.ManicTime.Client.TimelineViews;
using Finkit.ManicTime.Common.AppSettings;
using Finkit.ManicTime.Common.Ml;
using Finkit.ManicTime.Common.Plugins;
using Finkit.ManicTime.Common.PrivacyGuard;
using Finkit.ManicTime.Common.Tagging;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Common.Plugins
{
    public record PluginId(string Value);

    public class PluginHistorySnapshot
    {
        public static PluginHistorySnapshot Empty { get; } = new();
    }

    public interface IPlugin
    {
        string Name { get; }
    }

    public interface IPluginWithId
    {
        void SetPluginId(PluginId pluginId);
        PluginHistorySnapshot? TakeSettingsSnapshot();
        void RestoreSettingsSnapshot(PluginHistorySnapshot pluginHistorySnapshot);
    }
}

namespace Finkit.ManicTime.Common.Ml
{
    public class MlModel
    {
    }
}

namespace Finkit.ManicTime.Common.Tagging
{
    public class ClassificationController
    {
    }

    public static class ActivityCondition
    {
        public const string AttributeNameCategory = "Category";
        public const string AttributeNameTitle = "Title";
        public const string AttributeNameIsPublic = "IsPublic";
        public const string AttributeNameLocation = "Location";
        public const string AttributeNameRequiredAttendees = "RequiredAttendees";
        public const string AttributeNameOptionalAttendees = "OptionalAttendees";
        public const string AttributeNameNotes = "Notes";
    }
}

namespace Finkit.ManicTime.Common.PrivacyGuard
{
    public class PrivacyGuardClassificationHelper
    {
    }
}

namespace Finkit.ManicTime.Client.Configuration
{
    public class ClientSettings
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IClientContext
    {
    }
}

namespace Finkit.ManicTime.Client.TimelineViews
{
    public enum TimelinePageId { MyTime }
}

namespace Finkit.ManicTime.Client.Timelines.TimelineMenu
{
    public class TimelineMenuItem(string title, object icon, Func<Timeline, object, object, Task> clickHandler)
    {
        public string Title { get; } = title;
        public object Icon { get; } = icon;
        public Func<Timeline, object, object, Task> ClickHandler { get; } = clickHandler;
    }
}

namespace Finkit.ManicTime.Client.Plugins.Timelines
{
    using System.Windows;
    using System.Windows.Controls;

    public enum TimelineConnectionSettingsStatus { Valid, Invalid }

    public interface ITimelineSource
    {
        IEnumerable<string> SourceTypeNames { get; }
        bool SupportsMultipleAccounts(Timeline timeline);
        TimelineConnectionSettingsStatus GetConnectionSettingsStatus(Timeline timeline);
        bool HasConnectionSettingsErrors(Timeline timeline);
        bool HasConnectionSettingsWarnings(Timeline timeline);
        string GetDisplayFormattedUrl(Timeline timeline);
        bool ShouldCheckForModifiedTimeline { get; }
        bool SupportsImportingItemForDifferentDay { get; }
        bool CanRunImportWithoutInternetConnection { get; }
        bool HasExtraSettings { get; }
        HashSet<TimelineMenuItem> MenuItems { get; }
        IEnumerable<string> ImportedDataFields { get; }

        Task ImportAsync(DynamicSettingsSnapshot appSettings, MlModel mlModel, Timeline existingTimeline,
            Func<string, string> getTaggingCacheFilePath, DynamicSettingsSnapshot globalAppSettings,
            ClassificationController classificationController, PrivacyGuardClassificationHelper redactionClassificationHelper,
            Func<Group?> createGroupFunction, Func<Activity> createActivityFunction, CancellationToken cancellationToken,
            TimeSpan timeout, bool requestFromUi, Func<Group> createGroup);

        Page GetAddTimelinePage(Window host, GlobalAppSettings globalAppSettings, ClientSettings clientSettings, Timeline timeline);
    }

    public interface ITimelinePlugin : ITimelineSource, IPluginWithId, IPlugin
    {
        Task Initialize(IClientContext context);
        TimelinePageId TimelinePage { get; }
    }
}

namespace Finkit.ManicTime.Client.Startup
{
    using System.Windows.Controls;

    /// <summary>The services the host holds, for code that the container does not create.</summary>
    public static class Services
    {
        public static IServiceProvider Provider { get; set; }
    }

    public static class ClientCurrent
    {
        public static IssueManager IssueManager { get; } = new();
        public static PluginManager PluginManager { get; } = new();
    }

    public class IssueManager
    {
        /// <summary>Raised when a timeline is to be imported now; the host runs the import.</summary>
        public event Func<Timeline, Task> ImportRequested;

        public Task ImportTimelineNow(Timeline timeline) => ImportRequested?.Invoke(timeline) ?? Task.CompletedTask;
    }

    public class PluginManager
    {
        private readonly PageBase _pageBase = new();

        public PageBase GetPageBase() => _pageBase;
    }

    public class PageBase
    {
        public List<Action<Page>> PageReadyActions { get; } = new();

        public void ExecutePageReadyActions(Page page) => PageReadyActions.ForEach(action => action(page));
    }
}

namespace LocalizationResources
{
    public static class TranslationKey
    {
        public const string outlookCalendar = "outlookCalendar";
        public const string addOutlookTimeline = "addOutlookTimeline";
        public const string importNow = "importNow";
        public const string importIntervalDefaultNotice = "importIntervalDefaultNotice";
    }
}
