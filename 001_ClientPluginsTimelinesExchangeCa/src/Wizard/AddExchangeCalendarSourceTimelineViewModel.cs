/*
 * Wizard page that configures an Exchange calendar timeline: it signs in to Office 365, lists the
 * account's calendars and, on finish, writes title, update interval, colour, credentials and the
 * checked calendars into a new or existing timeline. When an existing timeline is edited,
 * OnViewLoaded copies its values into the shared credentials and starts RefreshToken at once; for
 * a new timeline the test-connection command starts it. RefreshToken refreshes the token and then
 * LoadAllCalendars fills the list. CanMoveToNextPage runs on the UI dispatcher, repairs the
 * interval text and then calls ImportDataFromViewControllers, which refuses to finish when no
 * calendar is checked.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _office365Authentication;
        /// <summary>
        /// Shared credential holder: filled from the edited timeline on load, refreshed by the
        /// authentication call, and read back field by field when the timeline is saved.
        /// </summary>
        private readonly Office365Credentials _office365Credentials;
        private readonly Office365CalendarService _office365CalendarService;
        /// <summary>
        /// Set only when an existing timeline is opened; its negation is the first argument of
        /// RefreshTokenSilentlyAsync, so editing passes false and a new timeline passes true.
        /// </summary>
        private bool _loadedFirstTime;

        /// <summary>
        /// Disabled right after the automatic check on an edited timeline, and re-enabled by
        /// RefreshToken's catch block when that check fails.
        /// </summary>
        public DelegateCommand TestConnectionCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Seconds as text, defaulting to "600". ImportDataFromViewControllers uses int.Parse, so
        /// CanMoveToNextPage first resets anything non-integer, for example "abc" becomes "600",
        /// which is saved as 10 minutes.
        /// </summary>
        private string _updateInterval;
        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        private string _title;
        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool _connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                {
                    return;
                }

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        private bool _isAuthSuccess;
        public bool IsAuthSuccess
        {
            get => _isAuthSuccess;
            set
            {
                if (_isAuthSuccess == value)
                {
                    return;
                }

                _isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        /// <summary>
        /// Cleared at the start of every refresh and set by either a failed refresh or a failed
        /// save.
        /// </summary>
        private Exception _error;
        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                {
                    return;
                }

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Read by CanMoveToNextPage to decide whether the connection-status area is shown
        /// alongside a failure.
        /// </summary>
        private bool _noCalendarsSelectedMessageVisible;
        public bool NoCalendarsSelectedMessageVisible
        {
            get => _noCalendarsSelectedMessageVisible;
            set
            {
                if (_noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                _noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        private string _connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value)
                {
                    return;
                }

                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        private bool _calendarListVisible;
        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value)
                {
                    return;
                }

                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Exists only while RefreshToken is running and is null otherwise, which is how OnCancel
        /// tells whether a refresh is in progress.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Office365CalendarViewModelItem[] _calendarList;

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value)
                {
                    return;
                }

                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
        {
            _timelineFactory = timelineFactory;
            _office365Credentials = credentials;
            _office365Authentication = authentication;
            _office365CalendarService = office365CalendarService;

            // Defaults for a new timeline; OnViewLoaded overwrites title and interval when an
            // existing timeline is edited.
            Name = Translation.Current["Exchange Calendar"];
            Title = Translation.Current["Exchange Calendar"];
            UpdateInterval = "600";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(RefreshToken) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // A new timeline does not connect automatically; it waits for the test-connection
            // command.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Exchange Calendar"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is formatted with the invariant culture, so a 10-minute interval
                // becomes "600" no matter what the UI culture is.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                // Throws InvalidCastException if the edited timeline is not an
                // ExchangeCalendarTimeline.
                var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // Stored credentials replace the shared ones only when the timeline actually holds
                // an access token.
                if (editedTimeline.AccessToken != null)
                {
                    _office365Credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
                }

                _loadedFirstTime = true;

                // RefreshToken is async void and returns at its first await, so the command is
                // disabled while the check continues in the background.
                RefreshToken();
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Async void, so callers cannot await it and every exception is handled here. After
        /// ConfigureAwait(false) the remaining code may run off the UI thread.
        /// </summary>
        private async void RefreshToken()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                IsRefreshing = true;

                ShowCancelButton = true;

                // A fresh source for each attempt; OnCancel cancels it while the refresh is
                // running.
                _cancellationTokenSource = new CancellationTokenSource();

                await _office365Authentication.RefreshTokenSilentlyAsync(!_loadedFirstTime,
                    _cancellationTokenSource.Token).ConfigureAwait(false);

                // Calendars are fetched only after the token refresh has succeeded. A failure in
                // either step goes to the catch block.
                await LoadAllCalendars().ConfigureAwait(false);

                // Becomes true only when both the refresh and the calendar load complete.
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
                CalendarListVisible = false;

                // Marshalled through the dispatcher because this code may be running on a
                // thread-pool thread after ConfigureAwait(false).
                Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later cancel no longer cancels anything or closes the dialog.
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Replaces the list with freshly fetched items, then checks each one whose Id is in the
        /// timeline's saved selection. For example, saved ["a","c"] with fetched a, b, c checks a
        /// and c. A new timeline starts with nothing checked.
        /// </summary>
        private async Task LoadAllCalendars()
        {
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

            this.CalendarList = await _office365CalendarService.GetCalendarViewModelItems();

            if (timeline != null && timeline.SelectedCalendars != null)
            {
                this.CalendarList.Each(
                    d => { if (timeline.SelectedCalendars.Contains(d.Id)) d.IsChecked = true; });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// An existing timeline keeps its colour; a new one gets the RGB value (240, 179, 49).
        /// </summary>
        private int GetColor()
        {
            return State.EditedTimeline != null ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(240, 179, 49);
        }

        /// <summary>
        /// Returns true only after the timeline has been added to or updated in the wizard state.
        /// Validation failures and exceptions return false.
        /// </summary>
        private bool ImportDataFromViewControllers()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                // An empty title falls back to the localized "New Exchange Calendar".
                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["New Exchange Calendar"];
                // An empty interval means 600 seconds. A non-numeric value throws here and ends in
                // the catch block below.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 600 : int.Parse(UpdateInterval));

                timeline.Color = GetColor();
                timeline.Properties.TryRemove("ExchangeCalendarAccessToken", out _);
                timeline.Properties.TryRemove("ExchangeCalendarSerializedTokenCache", out _);
                timeline.AccessToken = _office365Credentials.AccessToken;

                // The expiry is stored as an ISO 8601 string.
                timeline.ValidUntilUtc = _office365Credentials.ValidUntilUtc.FormatIso8601();
                timeline.SerializedTokenCacheFormat = _office365Credentials.SerializedTokenCacheFormat;

                if (_office365Credentials.SerializedTokenCache != null)
                {
                    // The token cache is copied element by element into an int array; a null cache
                    // leaves the timeline's value as it was.
                    timeline.SerializedTokenCache = _office365Credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }

                timeline.SourceAddress = "";

                // If the calendars were never loaded, CalendarList is null and this throws, which
                // the catch turns into a false result with Error set.
                var calendarList = CalendarList.Where(d => d.IsChecked).ToArray();

                // The fields assigned above remain on an edited timeline object even when this
                // early return skips UpdateTimeline.
                if (!calendarList.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["No Calendar Selected"], Translation.Current["Please select at least one works calendar from the list."], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;

                timeline.SelectedCalendars = calendarList.Select(l => l.Id).ToArray();

                // The same null check as at the top decides between adding a new timeline and
                // updating the edited one.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or saving marks authentication as failed and exposes
                // the exception to the view.
                IsAuthSuccess = false;
                Error = ex;

                return false;
            }

            return true;
        }

        /// <summary>
        /// This wizard has a single page, so there is never a following page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a refresh is running: it cancels and disposes the token source and
        /// closes the dialog with Cancel.
        /// </summary>
        protected override void OnCancel()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run combined with Dispatcher.Invoke returns a Task while the checks run on the
            // UI thread, as the bound properties and the message box require.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
                {
                    UpdateInterval = "600";
                }

                if (ImportDataFromViewControllers())
                {
                    return true;
                }

                // A failure shows the connection status unless the cause was an empty selection,
                // so the two messages never appear together.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;

                return false;
            }));
        }
    }
}
