/*
 * Drives the single, final wizard page that creates or edits a calendar timeline fed from Office
 * 365. A connection test refreshes the token and fetches the account's calendars, then pre-checks
 * those already stored on the edited timeline. When the wizard advances, the save runs on a
 * background task that marshals back to the UI dispatcher. There it validates the interval and
 * copies the title, interval, colour, credentials and checked calendar ids into the timeline,
 * which it adds to or updates in the shared wizard state. The cancellation token source is shared
 * between a running test and the cancel handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly Office365Authentication office365Authentication;
    private readonly Office365Credentials office365Credentials;
    private readonly Office365CalendarService office365CalenderService;
    /// <summary>
    /// Set only when an existing timeline is opened for editing; its negation is passed to the
    /// token refresh, so new timelines and edited ones refresh differently.
    /// </summary>
    private bool loaded;
    private DelegateCommand testConnectionCommand;
    /// <summary>
    /// Seconds, kept as text for binding; parsed with int.Parse on save, with "60" used when it is
    /// empty or not an integer.
    /// </summary>
    private string updateInterval;
    private string title;
    private bool connectionStatusVisible;
    private bool isAuthSuccess;
    private Exception error;
    private bool noCalendarsSelectedMessageVisible;
    private string connectionErrorHelpTopic;
    private bool calendarListVisible;
    private Office365CalendarViewModelItem[] calendarList;
    /// <summary>
    /// Non-null only while a connection test is running; OnCancel treats null as nothing to cancel.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    public DelegateCommand TestConnectionCommand
    {
        get => this.testConnectionCommand;
        set => this.testConnectionCommand = value;
    }

    public string UpdateInterval
    {
        get => this.updateInterval;
        set
        {
            if (this.updateInterval == value)
                return;
            this.updateInterval = value;
            this.OnPropertyChanged(nameof(this.UpdateInterval));
        }
    }

    public string Title
    {
        get => this.title;
        set
        {
            if (this.title == value)
                return;
            this.title = value;
            this.OnPropertyChanged(nameof(this.Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => this.connectionStatusVisible;
        set
        {
            if (this.connectionStatusVisible == value)
                return;
            this.connectionStatusVisible = value;
            this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
        }
    }

    public bool IsAuthSuccess
    {
        get => this.isAuthSuccess;
        set
        {
            if (this.isAuthSuccess == value)
                return;
            this.isAuthSuccess = value;
            this.OnPropertyChanged(nameof(this.IsAuthSuccess));
        }
    }

    public Exception Error
    {
        get => this.error;
        set
        {
            if (this.error == value)
                return;
            this.error = value;
            this.OnPropertyChanged(nameof(this.Error));
        }
    }

    public bool NoCalendarsSelectedMessageVisible
    {
        get => this.noCalendarsSelectedMessageVisible;
        set
        {
            if (this.noCalendarsSelectedMessageVisible == value)
                return;
            this.noCalendarsSelectedMessageVisible = value;
            this.OnPropertyChanged(nameof(this.NoCalendarsSelectedMessageVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => this.connectionErrorHelpTopic;
        set
        {
            if (this.connectionErrorHelpTopic == value)
                return;
            this.connectionErrorHelpTopic = value;
            this.OnPropertyChanged(nameof(this.ConnectionErrorHelpTopic));
        }
    }

    public bool CalendarListVisible
    {
        get => this.calendarListVisible;
        set
        {
            if (this.calendarListVisible == value)
                return;
            this.calendarListVisible = value;
            this.OnPropertyChanged(nameof(this.CalendarListVisible));
        }
    }

    public Office365CalendarViewModelItem[] CalendarList
    {
        get => this.calendarList;
        set
        {
            if (this.calendarList == value)
                return;
            this.calendarList = value;
            this.OnPropertyChanged(nameof(this.CalendarList));
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(
      ITimelineFactory timelineFactory,
      Office365Credentials credentials,
      Office365Authentication authentication,
      Office365CalendarService office365CalenderService)
    {
        this.timelineFactory = timelineFactory;
        this.office365Credentials = credentials;
        this.office365Authentication = authentication;
        this.office365CalenderService = office365CalenderService;
        // Name and Title share the same translated default until the user or an edited timeline
        // changes Title.
        this.Name = Translation.Current["ExchangeCalendar_Timeline"];
        this.Title = Translation.Current["ExchangeCalendar_Timeline"];
        this.UpdateInterval = "60";
        this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
        this.IsAuthSuccess = false;
        // Enabled at first; for an edited timeline it is disabled after the automatic test and
        // re-enabled only by the failure path.
        this.TestConnectionCommand = new DelegateCommand(this.TestConnectionAsync)
        {
            CanExecute = true
        };
        this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        if (this.State.EditedTimeline != null)
        {
            // The edited timeline must be an ExchangeCalendarTimeline, or this cast throws.
            ExchangeCalendarTimeline editedTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
            this.Title = !string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? this.State.EditedTimeline.DisplayName : Translation.Current["ExchangeCalendar_Timeline"];
            // Written with the invariant culture to match the parse on save, e.g. 300 seconds
            // gives "300"; a fractional value such as 90.5 fails the integer check on save and
            // becomes 60.
            this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
            // Stored credentials are pushed into the shared credentials only when the timeline
            // holds a token, so the refresh below starts from them.
            if (editedTimeline.AccessToken != null)
                this.office365Credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
            this.loaded = true;
            // Started without awaiting, so CanExecute is cleared right after the test begins, not
            // after it ends.
            this.TestConnectionAsync();
            this.TestConnectionCommand.CanExecute = false;
        }
    }

    /// <summary>
    /// async void, so every exception must be caught here; the order is clear the old status, show
    /// progress, create the token source, refresh the token, load the calendars, and only then mark
    /// success.
    /// </summary>
    private async void TestConnectionAsync()
    {
        this.Error = null;
        this.ConnectionStatusVisible = false;
        this.NoCalendarsSelectedMessageVisible = false;
        try
        {
            this.IsRefreshing = true;
            this.ShowCancelButton = true;
            this.cancellationTokenSource = new CancellationTokenSource();
            // ConfigureAwait(false) lets the code after each await resume off the UI thread, which
            // is why the command is re-enabled through the dispatcher below.
            await this.office365Authentication.RefreshTokenSilentlyAsync(!this.loaded, this.cancellationTokenSource.Token).ConfigureAwait(false);
            await this.PopulateTimelineCalendarsAsync().ConfigureAwait(false);
            this.IsAuthSuccess = true;
        }
        catch (Exception ex)
        {
            this.Error = ex;
            this.ConnectionStatusVisible = true;
            this.IsAuthSuccess = false;
            ApplicationLog.WriteError(ex);
            this.CalendarListVisible = false;
            // Dispatcher.Invoke<bool> needs a Func<bool>, which is why the helper returns a value
            // nobody uses.
            Application.Current.Dispatcher.Invoke<bool>(this.EnableTestConnectionCommand);
        }
        finally
        {
            this.ShowCancelButton = false;
            this.IsRefreshing = false;
            // Cleared so a cancel after the test has finished does nothing.
            this.cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Returns true only to fit the Func&lt;bool&gt; shape that Dispatcher.Invoke&lt;bool&gt;
    /// requires.
    /// </summary>
    private bool EnableTestConnectionCommand()
    {
        this.TestConnectionCommand.CanExecute = true;
        return true;
    }

    private async Task PopulateTimelineCalendarsAsync()
    {
        // Null when a new timeline is being created, in which case no calendars are pre-checked.
        ExchangeCalendarTimeline exchangeCalendarTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
        this.CalendarList = await this.office365CalenderService.GetCalendarViewModelItems();
        if (exchangeCalendarTimeline != null && exchangeCalendarTimeline.SelectedCalendars != null)
            this.CalendarList.Each(cal =>
            {
                // Calendars are matched to the stored selection by Id; items not in the stored
                // list keep whatever IsChecked the service gave them.
                if (!exchangeCalendarTimeline.SelectedCalendars.Contains(cal.Id))
                    return;
                cal.IsChecked = true;
            });
        this.CalendarListVisible = true;
    }

    private int GetTimelineColor()
    {
        // An edited timeline keeps its colour; a new one gets the default built from RGB 33, 110,
        // 182.
        return this.State.EditedTimeline != null ? ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(33, 110, 182);
    }

    private bool SaveTimeline()
    {
        try
        {
            ExchangeCalendarTimeline timeline;
            if (this.State.EditedTimeline == null)
            {
                // The timeline type name is passed for both factory arguments, and the source type
                // is set only on creation.
                timeline = (ExchangeCalendarTimeline)this.timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            }
            else
                timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
            timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["ExchangeCalendar_Timeline"] : this.Title;
            // Empty text gives 60 seconds; "300" gives a five-minute interval.
            // ValidateAndSaveTimeline normalises the text first, so int.Parse gets integer text.
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(this.UpdateInterval) ? 60 : int.Parse(this.UpdateInterval));
            timeline.Color = this.GetTimelineColor();
            ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("NextAction", out object _);
            ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("Guid", out object _);
            // The token, its expiry as ISO 8601 text, and the token cache are copied from the
            // shared credentials that the last connection test refreshed.
            timeline.AccessToken = this.office365Credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.office365Credentials.ValidUntilUtc);
            timeline.SerializedTokenCacheFormat = this.office365Credentials.SerializedTokenCacheFormat;
            if (this.office365Credentials.SerializedTokenCache != null)
                timeline.SerializedTokenCache = this.office365Credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
            timeline.SourceAddress = "";
            // The saved selection is exactly the set of checked items; at least one must be
            // checked or the save stops with a message box and the inline warning.
            Office365CalendarViewModelItem[] checkedCalendars = this.CalendarList.Where(d => d.IsChecked).ToArray();
            if (!checkedCalendars.Any())
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["ExchangeCalendar_Calendar_Choose_At_Least_One"], Translation.Current["ExchangeCalendar_Title_Calendar_Choose"], MessageButtons.Ok);
                this.NoCalendarsSelectedMessageVisible = true;
                return false;
            }
            this.NoCalendarsSelectedMessageVisible = false;
            timeline.SelectedCalendars = checkedCalendars.Select(d => d.Id).ToArray();
            // A null EditedTimeline means this run created the timeline, so it is added; otherwise
            // the existing one is updated in the wizard state.
            if (this.State.EditedTimeline == null)
                this.State.AddTimeline(timeline);
            else
                this.State.UpdateTimeline(timeline);
        }
        catch (Exception ex)
        {
            // Any failure during the save is shown through the same error properties the
            // connection test uses.
            this.IsAuthSuccess = false;
            this.Error = ex;
            return false;
        }
        return true;
    }

    private bool SaveTimelineOnDispatcher()
    {
        // Invoke runs the save synchronously on the UI thread and hands its bool back to the
        // background task.
        return Application.Current.Dispatcher.Invoke<bool>(this.ValidateAndSaveTimeline);
    }

    private bool ValidateAndSaveTimeline()
    {
        // Replaces empty or non-integer interval text with "60" before saving, so the parse in
        // SaveTimeline gets valid input.
        if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out int _))
            this.UpdateInterval = "60";
        if (this.SaveTimeline())
            return true;
        // The connection status panel is shown only when the failure was not the no-calendar case,
        // which has its own message.
        this.ConnectionStatusVisible = !this.NoCalendarsSelectedMessageVisible;
        return false;
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The dispatcher call runs from a pool thread, so the wizard gets a Task<bool> back
        // without blocking its caller.
        return Task.Run<bool>(this.SaveTimelineOnDispatcher);
    }

    /// <summary>
    /// This is the only page, so there is no next page and finishing ends the wizard.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        // With no test running, this override neither cancels nor closes; otherwise it cancels the
        // test, disposes the source and closes the wizard with Cancel.
        if (this.cancellationTokenSource == null)
            return;
        this.cancellationTokenSource.Cancel();
        this.cancellationTokenSource.Dispose();
        this.OnCloseRequested(MessageButtons.Cancel);
    }
}
