using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Configuration;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Plugins.Timelines;
using Finkit.ManicTime.Client.Startup;
using Finkit.ManicTime.Client.Timelines.TimelineMenu;
using Finkit.ManicTime.Client.TimelineViews;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.AppSettings;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Ml;
using Finkit.ManicTime.Common.Plugins;
using Finkit.ManicTime.Common.PrivacyGuard;
using Finkit.ManicTime.Common.Tagging;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using JetBrains.Annotations;
using LocalizationResources;
using Microsoft.Extensions.DependencyInjection;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;

namespace ClientPlugins.Timelines.OutlookCalendar;

[UsedImplicitly]
public partial class OutlookCalendarPlugin : ITimelinePlugin
{
    private readonly HashSet<TimelineMenuItem> _menuItems = new();
    private AddOutlookCalendarSourceTimelineViewModel _page1ViewModel;

    public OutlookCalendarPlugin()
    {
        _menuItems.Add(new TimelineMenuItem(Translation.Current[TranslationKey.importNow],
            null,
            clickHandler: async (timeline, _, _) =>
            {
                await ClientCurrent.IssueManager.ImportTimelineNow(timeline);
            }));
    }

    Task ITimelinePlugin.Initialize(IClientContext context)
    {
        return Task.CompletedTask;
    }

    string IPlugin.Name => Translation.Current[TranslationKey.outlookCalendar];

    TimelinePageId ITimelinePlugin.TimelinePage => TimelinePageId.MyTime;

    void IPluginWithId.SetPluginId(PluginId pluginId)
    {
    }

    PluginHistorySnapshot? IPluginWithId.TakeSettingsSnapshot() => PluginHistorySnapshot.Empty;

    void IPluginWithId.RestoreSettingsSnapshot(PluginHistorySnapshot pluginHistorySnapshot)
    {
    }

    IEnumerable<string> ITimelineSource.SourceTypeNames => [TimelineSource.OutlookCalendarName];

    bool ITimelineSource.SupportsMultipleAccounts(Timeline timeline)
    {
        return true;
    }

    TimelineConnectionSettingsStatus ITimelineSource.GetConnectionSettingsStatus(Timeline timeline)
    {
        return TimelineConnectionSettingsStatus.Valid;
    }

    bool ITimelineSource.HasConnectionSettingsErrors(Timeline timeline)
    {
        return false;
    }

    bool ITimelineSource.HasConnectionSettingsWarnings(Timeline timeline)
    {
        return false;
    }

    string ITimelineSource.GetDisplayFormattedUrl(Timeline timeline)
    {
        return ((OutlookCalendarTimeline)timeline).SourceAddress;
    }

    bool ITimelineSource.ShouldCheckForModifiedTimeline => false;

    bool ITimelineSource.SupportsImportingItemForDifferentDay => true;
    bool ITimelineSource.CanRunImportWithoutInternetConnection => false;
    bool ITimelineSource.HasExtraSettings => true;
    HashSet<TimelineMenuItem> ITimelineSource.MenuItems => _menuItems;
    IEnumerable<string> ITimelineSource.ImportedDataFields => new[]
    {
        ActivityCondition.AttributeNameCategory,
        ActivityCondition.AttributeNameTitle,
        ActivityCondition.AttributeNameIsPublic,
        ActivityCondition.AttributeNameLocation,
        ActivityCondition.AttributeNameRequiredAttendees,
        ActivityCondition.AttributeNameOptionalAttendees,
        ActivityCondition.AttributeNameNotes
    };

    Task ITimelineSource.ImportAsync(
        DynamicSettingsSnapshot appSettings,
        MlModel mlModel,
        Timeline existingTimeline,
        Func<string, string> getTaggingCacheFilePath,
        DynamicSettingsSnapshot globalAppSettings,
        ClassificationController classificationController,
        PrivacyGuardClassificationHelper redactionClassificationHelper,
        Func<Group?> createGroupFunction,
        Func<Activity> createActivityFunction,
        CancellationToken cancellationToken,
        TimeSpan timeout, bool requestFromUi, Func<Group> createGroup)
    {
        var outlookCalendarTimeline = (OutlookCalendarTimeline)existingTimeline;
        var today = Finkit.ManicTime.Shared.TimeProviders.Clock.Now();
        var importedActivities = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, createGroupFunction, createActivityFunction, today.Date, today.Date, appSettings.GetDayStartShift());
        return Task.CompletedTask;
    }

    Page ITimelineSource.GetAddTimelinePage(Window host, GlobalAppSettings globalAppSettings, ClientSettings clientSettings, Timeline timeline)
    {
        _page1ViewModel = Services.Provider.GetRequiredService<AddOutlookCalendarSourceTimelineViewModel>();

        var postCreateActions = new List<Action<Page>>();
        postCreateActions.Add(ClientCurrent.PluginManager.GetPageBase().ExecutePageReadyActions);
        postCreateActions.Add(v => _ = ViewHelper.ForView((WizardView)v).Initialize(timeline == null ? _page1ViewModel : new WizardState<Timeline>(_page1ViewModel) { EditedTimeline = timeline }));
        return WizardView.CreateView<AddOutlookCalendarSourceTimelineView>(_page1ViewModel, postCreateActions: postCreateActions);
    }
}
