/*
 * Wizard page where the user picks Outlook calendar folders and settings for a calendar timeline,
 * either creating a new one or editing the one held in the wizard state. On load it reads every
 * calendar folder into checkable items and, when editing, pre-checks the folders already stored
 * and copies the timeline's title, interval and category flag. When the user advances,
 * CanMoveToNextPage normalizes the interval on the UI dispatcher and calls SaveTimeline.
 * SaveTimeline builds the calendar list, asks the importer for events over a date range, and then
 * adds or updates the timeline in the state. A failed save puts the exception in Error and shows
 * the connection status instead of advancing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Held as text for the input field and parsed as whole seconds only at save time; the
        /// constructor starts it at "1".
        /// </summary>
        string _updateInterval;
        string _title;
        List<OutlookCalendarModelItem> _outlookCalendars;
        bool _connectionStatusVisible;
        Exception _error;
        readonly ITimelineFactory _timelineFactory;
        readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory _timelineEntityFactory;
        readonly GlobalAppSettings _globalAppSettings;
        bool _useCategories;

        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                if (_updateInterval == value)
                    return;

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => _outlookCalendars;
            set
            {
                if (_outlookCalendars == value)
                    return;

                _outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// False while no folders are loaded; true only with two or more folders.
        /// </summary>
        public bool MultipleCalendars =>
            OutlookCalendars != null
                ? OutlookCalendars.Count > 1
                : false;

        public bool UseCategories
        {
            get => _useCategories;

            set
            {
                if (_useCategories == value)
                    return;

                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        /// <summary>
        /// Defaults for a new timeline: translated title, a one-second interval and categories
        /// turned on.
        /// </summary>
        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
            Name = Translation.Current["Outlook Calendar"];
            Title = Translation.Current["Outlook Calendar"];
            UpdateInterval = "1";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // If reading folders throws, the error is shown and the page closes with Cancel;
                // the early return keeps the code below from touching a list that was never
                // assigned.
                var allCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
                OutlookCalendars = allCalendarFolders
                    .Select(d =>
                        new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = d
                    }
                    ).ToList();
            }
            catch (Exception e)
            {
                ViewHelper.ShowError(WindowHost, e);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // Select all by default
            if (OutlookCalendars.Count == 1)
                OutlookCalendars[0].IsChecked = true;

            // Editing: checks each folder whose Id matches a stored OutlookCalendarId. Stored
            // calendars whose folder is no longer listed are not shown, so saving drops them.
            if (State.EditedTimeline != null)
            {
                var alreadySelectedCalendars = OutlookCalendars.Where(c => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(t => t.OutlookCalendarId == c.OutlookCalendarFolder.Id));

                alreadySelectedCalendars.Each(c => c.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Outlook Calendar"]
                    : State.EditedTimeline.DisplayName;
                // Whole seconds become plain text, e.g. a 60-second interval shows as "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            // An empty property name tells the view that all properties changed, which also
            // refreshes MultipleCalendars, since it has no notification of its own.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// The check runs through Task.Run but does its work inside Dispatcher.Invoke, so the bound
        /// properties are read and set on the UI thread.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(UpdateInterval) ||
                        !int.TryParse(UpdateInterval, out var updateIntervalSeconds))
                    {
                        // Empty or non-integer text is replaced with "1", e.g. "abc" becomes "1"
                        // and is saved as one second, so the int.Parse in SaveTimeline gets a
                        // parseable value.
                        UpdateInterval = "1";
                    }

                    if (SaveTimeline())
                        return true;

                    // Reached when nothing is checked or the save threw; the page stays put and
                    // shows the connection status.
                    ConnectionStatusVisible = true;
                    return false;
                });
            });
        }

        // Used to initialize default color
        OutlookCalendar CreateCalendar(OutlookCalendarModelItem calendarItem)
        {
            return new OutlookCalendar
            {
                Name = calendarItem.OutlookCalendarFolder.Name,
                OutlookCalendarId = calendarItem.OutlookCalendarFolder.Id,
                Color = GetColor(calendarItem.OutlookCalendarFolder.Id)
            };
        }

        /// <summary>
        /// Keeps the color the edited timeline already stores for this folder id. New folders, or
        /// any folder when creating a timeline, get light grey (241, 241, 241).
        /// </summary>
        int GetColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                var selectedCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(c => c.OutlookCalendarId == id);

                if (selectedCalendar != null)
                    return selectedCalendar.Color;
            }

            return ColorHelper.RgbValuesToColor(241, 241, 241);
        }

        bool SaveTimeline()
        {
            try
            {
                var selectedCalendars = OutlookCalendars
                    .Where(d => d.IsChecked)
                    .Select(CreateCalendar)
                    .ToList();

                // With no folder checked, this returns false without setting Error, so only the
                // connection status is shown.
                if (selectedCalendars.Count == 0)
                    return false;

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // A new timeline is created with the plugin's type name as both arguments.
                    // When editing, the existing object is changed in place by the assignments
                    // below, before the import runs.
                    timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Outlook Calendar"];
                // An empty value falls back to 60 seconds. Otherwise the text, already normalized
                // by CanMoveToNextPage, is parsed as seconds.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                timeline.OutlookCalendars = selectedCalendars;
                timeline.UseCategories = UseCategories;
                timeline.SourceAddress = "";

                // The day-start shift comes from a snapshot of the global settings and is handed
                // to the importer along with the date range.
                var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                // Events are requested from today's date to the date OutlookCalendarHistoryInDays
                // ahead. The factories create Group and Activity entities bound to this timeline.
                // If this call throws, the catch below records the error and the state is never
                // updated.
                OutlookCalendarImporter.GetEvents(
                    selectedCalendars, 
                    UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(Finkit.ManicTime.Shared.Constants.OutlookCalendarHistoryInDays).Date,
                    dayStartShift);

                // A timeline that is new to the wizard is added; an edited one is updated in the
                // state.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);

                return true;
            }
            catch (Exception e)
            {
                // The exception is kept in Error for the view, and returning false makes
                // CanMoveToNextPage show the connection status.
                Error = e;
                return false;
            }
        }

        /// <summary>
        /// No page follows this one.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
