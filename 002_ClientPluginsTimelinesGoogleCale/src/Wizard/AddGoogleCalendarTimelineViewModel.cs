/*
 * Drives a wizard page that connects a Google Calendar account and lets the user choose which
 * calendars a new or edited timeline shows. For a new timeline, the Authorize command gets a
 * credential under a per-instance session id and then loads the calendar list. For an existing
 * timeline, the list is loaded on view load using the timeline's stored key, with its saved
 * calendars pre-checked. When the wizard moves on, SaveTimeline runs on the UI dispatcher and
 * writes the checked calendar ids into a new or existing timeline in the shared wizard state. A
 * cancellation token source is shared between Authorize and OnCancel.
 */
using Finkit.ManicTime.Client.Main;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using System;
using Google.Apis.Auth.OAuth2;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using System.Threading;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        public DelegateCommand AuthorizeCommand { get; private set; }

        /// <summary>
        /// Generated once per view model. It keys the credential request and the calendar list
        /// lookup, and it becomes the TimelineKey of a newly created timeline, so all three share
        /// one key.
        /// </summary>
        private readonly string sessionId = Guid.NewGuid().ToString();
        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(Strings.GetString(8403));
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                OnPropertyChanged(Strings.GetString(9205));
                OnPropertyChanged(Strings.GetString(8825));
            }
        }

        private Exception error;
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;

                error = value;
                // Each change of Error is passed to ShowError before the change notification is
                // raised, including the reset that Authorize makes at its start.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(Strings.GetString(8838));
            }
        }

        private GoogleCalendarListItem[] calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(Strings.GetString(8832));
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(Strings.GetString(8853));
            }
        }

        private string connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(Strings.GetString(8929));
            }
        }

        /// <summary>
        /// True when an existing timeline is being edited or a credential was obtained, and no
        /// error is set. For example, a new timeline without a credential gives false, and an
        /// edited timeline with Error null gives true.
        /// </summary>
        public bool ConnectionSuccessful => !(State.EditedTimeline == null && userCredential == null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current[Strings.GetString(8902)];
            Title = Translation.Current[Strings.GetString(8902)];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(Authorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Runs as async void, so any failure of the list load is caught here and stored in Error
        /// rather than escaping.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var edit = State.EditedTimeline != null;
            if (edit)
            {

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Strings.GetString(8538)] : State.EditedTimeline.DisplayName;
                try
                {
                    await GetCalendarListAsync();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
            // This is set after the await, so in edit mode the command is disabled only once the
            // load has finished or failed. An existing timeline is never re-authorized from this
            // page.
            AuthorizeCommand.CanExecute = !edit;
        }

        /// <summary>
        /// Authorization failure or cancellation does not stop the flow. The calendar list is still
        /// requested afterwards, and any error from that call replaces Error.
        /// </summary>
        private async void Authorize()
        {
            Error = null;
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                cancellationTokenSource = new CancellationTokenSource();
                await AuthorizeUserAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Clearing the credential makes ConnectionSuccessful false and makes SaveTimeline
                // refuse to create a new timeline.
                userCredential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Once cleared, OnCancel no longer cancels or closes for this finished attempt.
                cancellationTokenSource = null;
            }
            try
            {
                await GetCalendarListAsync();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            // Raised after the credential and Error have settled, so bindings that depend on them
            // are refreshed.
            OnPropertyChanged(Strings.GetString(8239));
            ConnectionStatusVisible = true;
        }

        /// <summary>
        /// A new timeline reads the list by sessionId. An existing timeline reads it by its
        /// TimelineKey, then checks each item whose Id is in CalendarsToShow. For example, with
        /// saved ids {a, c} and a list of a, b and c, items a and c start checked.
        /// </summary>
        private async Task GetCalendarListAsync()
        {
            GoogleCalendarListItem[] calendarList;
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                calendarList = await googleCalendarService.GetCalendarList(sessionId);
                this.CalendarList = calendarList;
                CalendarListVisible = true;
                return;
            }

            calendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
            this.CalendarList = calendarList;
            if (timeline.CalendarsToShow != null)
                this.CalendarList.Each(x =>
                {
                    if (timeline.CalendarsToShow.Contains(x.Id))
                        x.IsChecked = true;
                });
            CalendarListVisible = true;
        }

        private async Task<bool> AuthorizeUserAsync(CancellationToken ct)
        {
            userCredential = await googleCalendarService.GetCredentialsAsync(sessionId, ct);
            return userCredential != null;
        }

        /// <summary>
        /// Starts on a worker thread, but the save itself is marshalled back through
        /// Application.Current.Dispatcher. SaveTimeline sets bound properties and changes State, so
        /// it must run on the UI thread.
        /// </summary>
        public override async Task<bool> CanMoveToNextPage()
        {
            return await Task.Factory.StartNew(() => SaveTimelineOnDispatcher());
        }

        private bool SaveTimelineOnDispatcher()
        {
            return Application.Current.Dispatcher.Invoke(() => SaveTimeline());
        }

        /// <summary>
        /// Returning false keeps the wizard on this page. A new timeline without a credential is
        /// rejected with no message. No checked calendar sets Error and shows the status area
        /// again, which was hidden at the start.
        /// </summary>
        private bool SaveTimeline()
        {
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline currentTimeline;
            if (State.EditedTimeline == null)
            {
                if (userCredential == null)
                    return false;

                currentTimeline = (GoogleCalendarTimeline)timelineFactory.Create(
                    Strings.GetString(9507), Strings.GetString(9528));
                currentTimeline.TimelineKey = sessionId;
                currentTimeline.SourceTypeName = Strings.GetString(9507);
                currentTimeline.SourceAddress = "";
            }
            else currentTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            currentTimeline.DisplayName = !string.IsNullOrEmpty(Title)
                ? Title
                : Translation.Current[Strings.GetString(9488)];
            // The refresh interval in minutes is taken from IntLookup. The value is not set on
            // this page.
            currentTimeline.UpdateInterval = TimeSpan.FromMinutes(IntLookup.GetInt(6));

            // A null CalendarList counts as empty, so saving before any list was loaded takes the
            // no-calendars error path.
            var calendarList = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(x => x.IsChecked).ToArray();
            if (!calendarList.Any())
            {
                Error = new ArgumentException(Strings.GetString(9597));
                ConnectionStatusVisible = true;
                return false;
            }

            currentTimeline.CalendarsToShow = calendarList.Select(x => x.Id).ToArray();

            // The same editing check as above chooses between adding the timeline and updating it
            // in the wizard state.
            if (State.EditedTimeline == null)
                State.AddTimeline(currentTimeline);
            else
                State.UpdateTimeline(currentTimeline);

            return true;
        }

        /// <summary>
        /// This is a single-page wizard: there is no next page, and IsLastPage is always true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        private UserCredential userCredential;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Acts only while an authorization is running, that is, while the token source is set. It
        /// cancels the token, which makes Authorize take its OperationCanceledException branch. It
        /// then disposes the source and asks for the wizard to close with Cancel. With no
        /// authorization running, this override does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
