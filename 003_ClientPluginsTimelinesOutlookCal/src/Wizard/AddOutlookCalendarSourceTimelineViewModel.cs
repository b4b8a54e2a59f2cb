using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using LocalizationResources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    private string _updateInterval;
    private string _title;
    private List<OutlookCalendarModelItem> _outlookCalendars;
    private bool _connectionStatusVisible;
    private Exception _error;
    private bool _useCategories;

    public string UpdateInterval
    {
        get => _updateInterval;
        set
        {
            if (_updateInterval == value) return;
            _updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => _outlookCalendars;
        set
        {
            if (_outlookCalendars == value) return;
            _outlookCalendars = value;
            OnPropertyChanged(nameof(OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value) return;
            _connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value) return;
            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }
        
    public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;
    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            if (_useCategories == value) return;
            _useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        Name = Translation.Current[TranslationKey.outlookCalendar];
        Title = Translation.Current[TranslationKey.outlookCalendar];
        UpdateInterval = "0";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(f => new OutlookCalendarModelItem{OutlookCalendarFolder = f}).ToList();
        }
        catch (Exception ex)
        {
            ViewHelper.ShowError(WindowHost, ex);
            OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        if (OutlookCalendars.Count == 1)
        {
            OutlookCalendars[0].IsChecked = true;
        }

        if (State.EditedTimeline != null)
        {
            OutlookCalendars.Where(i => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(e => e.OutlookCalendarId == i.OutlookCalendarFolder.Id)).Each(i => i.IsChecked = true);
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[TranslationKey.addOutlookTimeline] : State.EditedTimeline.DisplayName;
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }

        OnPropertyChanged("MultipleCalendars");
    }

    public override Task<bool> CanMoveToNextPage()
    {
        return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
        {
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = TranslationKey.importIntervalDefaultNotice;
            }
            if (SaveSettings())
            {
                return true;
            }
            ConnectionStatusVisible = true;
            return false;
        }));
    }

    /// <summary>
    /// Returns color of the given calendar, or default one if calendar isn't set yet.
    /// </summary>
    /// <param name="outlookCalendarId">Id of the calendar.</param>
    /// <returns>Color of the calendar.</returns>
    private int GetTimelineColor(string outlookCalendarId)
    {
        if (State.EditedTimeline != null)
        {
            var existingOutlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(e => e.OutlookCalendarId == outlookCalendarId);
            if (existingOutlookCalendar != null)
            {
                return existingOutlookCalendar.Color;
            }
        }
        return ColorHelper.RgbValuesToColor(150, 150, 150);
    }

    private bool SaveSettings()
    {
        try
        {
            var selectedCalendars = OutlookCalendars.Where(i => i.IsChecked).Select(i => new OutlookCalendar { Name = i.OutlookCalendarFolder.Name, OutlookCalendarId = i.OutlookCalendarFolder.Id, Color = GetTimelineColor(i.OutlookCalendarFolder.Id) }).ToList();
            if (selectedCalendars.Count == 0)
            {
                return false;
            }

            OutlookCalendarTimeline editedTimeline;
            if (State.EditedTimeline == null)
            {
                editedTimeline = (OutlookCalendarTimeline)_timelineFactory.Create(TimelineSource.OutlookCalendarName, TimelineSource.OutlookCalendarName);
                editedTimeline.SourceTypeName = TimelineSource.OutlookCalendarName;
            }
            else
            {
                editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            editedTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[TranslationKey.outlookCalendar] : Title;
            editedTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 0 : int.Parse(UpdateInterval));
            editedTimeline.UseCategories = UseCategories;
            editedTimeline.OutlookCalendars = selectedCalendars;
            var importedActivities = OutlookCalendarImporter.GetEvents(selectedCalendars, UseCategories, () => _timelineEntityFactory.Create<Group>(editedTimeline), () => _timelineEntityFactory.Create<Activity>(editedTimeline), Clock.Now().Date, Clock.Now().Date, _globalAppSettings.GetSnapshot().GetDayStartShift());
            editedTimeline.SourceAddress = "";
            if (State.EditedTimeline is null)
                State.AddTimeline(editedTimeline);
            else
                State.UpdateTimeline(editedTimeline);
        }
        catch (Exception ex)
        {
            Error = ex;
            return false;
        }
        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;
}
