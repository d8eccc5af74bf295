/*
 * Drives a one-page wizard step that connects ManicTime to Google Calendar, lets the user tick
 * calendars, and saves the choice as a new or edited timeline in the wizard state. For a new
 * timeline, the authorize command gets credentials under a fresh connection id and then loads the
 * calendar list. For an existing timeline, the list is loaded when the view loads, using the
 * timeline's key, and is prechecked from its saved selection. On advancing, the commit logic runs
 * on the UI dispatcher: it builds or reuses the timeline, demands at least one checked calendar,
 * and then adds or updates the timeline.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System.Windows;
using Application = System.Windows.Application;
using Guid = System.Guid;
using IDispatcherCommand = Finkit.ManicTime.Client.Views.IDispatcherCommand;
using ITimelineFactory = Finkit.ManicTime.Common.Core.ITimelineFactory;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;

        public DelegateCommand AuthorizeCommand { get; private set; }
        /// <summary>
        /// Created once per view model and used in three places: the credential request, the
        /// calendar list query for a new timeline, and the new timeline's TimelineKey, so all three
        /// refer to the same connection.
        /// </summary>
        private readonly String _connectionId = Guid.NewGuid().ToString();
        Boolean _connectionStatusVisible = false;
        private Exception _error = null;
        private GoogleCalendarListItem[] _calendarList = null;
        private Boolean _calendarListVisible = false;
        private String _connectionErrorHelpTopic;

        public GoogleCalendarListItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value) return;
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public Boolean CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value) return;
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public String ConnectionErrorHelpTopic
        {
            get { return _connectionErrorHelpTopic; }
            set
            {
                if (_connectionErrorHelpTopic == value) return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public Boolean ConnectionSuccessful
        {
            // True only when there is an edited timeline or a credential and there is no Error;
            // for example, a new timeline that has not been authorized yet reads false even though
            // Error is null.
            get { return State.EditedTimeline != null || _credential != null ? Error == null : false; }
        }

        private UserCredential _credential;
        private CancellationTokenSource _cancellationTokenSource;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current[Labels.GoogleCalendarTimelineSetup];
            Title = Translation.Current[Labels.GoogleCalendarTimelineSetup];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(ExecuteAuthorizeCommand);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Any failure while loading the list is caught and put into Error, because an exception
        /// must not escape an async void method.
        /// </summary>
        public override async void OnViewLoaded(Boolean isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var isNewTimeline = State.EditedTimeline == null;

            if (!isNewTimeline)
            {
                Title = String.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[Labels.GoogleCalendarTimelineSetup]
                    : State.EditedTimeline.DisplayName;

                try
                {
                    await GetCalendarListAsync();
                }
                catch (Exception error)
                {
                    Error = error;
                }
            }

            // Authorization is offered only for a new timeline, since an existing timeline keeps
            // the key it already has.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void ExecuteAuthorizeCommand()
        {
            IsRefreshing = true;
            ShowCancelButton = true;
            Error = null;
            // A new source is made for each attempt; OnCancel checks whether it is set to decide
            // whether to cancel and close.
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // A cancelled request falls into the first catch and shows no error.
                await GetCredentialsAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Ignore operation cancelled.
            }
            catch (Exception error)
            {
                // Cleared so that a failed attempt cannot leave an earlier credential behind that
                // would make ConnectionSuccessful true and let the page advance.
                _credential = null;
                Error = error;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Set to null after every attempt, so a cancel that comes later no longer cancels
                // anything or closes the window.
                _cancellationTokenSource = null;
            }

            if (_credential != null)
            {
                try
                {
                    // If the list fails, the credential is kept but Error is set, so
                    // ConnectionSuccessful still reads false.
                    await GetCalendarListAsync();
                }
                catch (Exception error)
                {
                    Error = error;
                }
            }

            // Raised explicitly because ConnectionSuccessful is computed, and the
            // ConnectionStatusVisible setter only raises it when the visibility actually changes.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task<bool> GetCredentialsAsync(CancellationToken cancellationToken)
        {
            _credential = await _googleCalendarService.GetCredentialsAsync(_connectionId, cancellationToken);
            return _credential != null;
        }

        private async Task GetCalendarListAsync()
        {
            // An edited timeline of any other type throws InvalidCastException here, and both
            // callers turn that into Error.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null) CalendarList = await _googleCalendarService.GetCalendarList(_connectionId);
            else
            {
                CalendarList = await _googleCalendarService.GetCalendarList(timeline.TimelineKey);
                // Items are checked in place. For example, saved ids a and c against a list of a,
                // b and c leave a and c checked.
                if (timeline.CalendarsToShow != null)
                    CalendarList.Each(x => { if (timeline.CalendarsToShow.Contains(x.Id)) x.IsChecked = true; });
            }

            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Starts a pool task that blocks on the dispatcher, so the commit logic touches bound
            // properties on the UI thread while the caller awaits.
            return await Task.Factory.StartNew(GoToNextPageOnUiThread);
        }

        private bool GoToNextPageOnDispatcher()
        {
            // Hidden first so that a validation failure below turns it back on and raises change
            // notifications again.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline;

            if (State.EditedTimeline == null)
            {
                // A new timeline cannot advance without credentials; no error is set in this case.
                if (_credential == null) return false;
                // The factory gets an empty source address, and the key, address and type are then
                // set explicitly on the result.
                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.SourceTypeName, "");
                timeline.TimelineKey = _connectionId;
                timeline.SourceAddress = "";
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            // The page title doubles as the display name; an empty title falls back to the plugin
            // label.
            timeline.DisplayName = String.IsNullOrEmpty(Title) ? Translation.Current[Labels.GoogleCalendarPlugin] : Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);
            // A list that was never loaded counts as empty, so the user sees the
            // select-one-calendar error.
            var calendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(x => x.IsChecked).ToArray();

            if (!calendars.Any())
            {
                Error = new ArgumentException(Translation.Current[Labels.SelectOneCalendar]);
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = calendars.Select(x => x.Id).ToArray();

            // Whether to add or update depends on whether a timeline was being edited, not on how
            // this method got it.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }

        /// <summary>
        /// A single-page wizard: there is no next page, and IsLastPage is always true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        protected override void OnCancel()
        {
            // Acts only while authorization is running; at any other time cancel does nothing
            // here.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private String _title;

        public String Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public Boolean ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value) return;
                _error = value;
                OnPropertyChanged(nameof(Error));
                // Runs on every change, including a reset to null, and passes the new value to
                // ShowError.
                ViewHelper.ShowError(WindowHost, _error);
            }
        }

        /// <summary>
        /// Invoke blocks the calling pool thread until the dispatcher has run the commit logic,
        /// then returns its result.
        /// </summary>
        private Boolean GoToNextPageOnUiThread() { return Application.Current.Dispatcher.Invoke<Boolean>(GoToNextPageOnDispatcher); }
    }
}
