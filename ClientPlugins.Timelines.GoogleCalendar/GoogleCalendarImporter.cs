/*
 * Turns Google Calendar events into activities for a date range. GetEvents waits for the service's
 * event query, then builds one group per returned calendar and one activity per timed event that
 * overlaps the range, attached to that group. The caller supplies the group and activity
 * factories, so this class only fills in their fields and keeps none of them.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService _googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarImporter(
        GoogleCalendarService googleCalendarService,
        GlobalAppSettings globalAppSettings)
    {
        _googleCalendarService = googleCalendarService;
        _globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // Blocks on the service task through Result, then flattens the per-calendar results so the
        // returned array holds activities from every calendar in the order the service returned
        // them.
        return _googleCalendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result
            .SelectMany(
                calendarEventGroup =>
                {
                    var group = createGroup();
                    group.DisplayName = calendarEventGroup.Title;
                    group.SourceId = calendarEventGroup.Id;
                    // The display key is the calendar title, so two calendars with the same title
                    // share a key.
                    group.DisplayKey = group.DisplayName;
                    group.Color = calendarEventGroup.Color;

                    // The day start shift is read from a settings snapshot once per calendar and
                    // used to turn from and to into the start dates compared below.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                    // All-day events are dropped; a timed event is kept unless it starts after the
                    // shifted end or ends before the shifted start, so an event that exactly
                    // touches a boundary is still kept.
                    return calendarEventGroup.CalendarEvents
                        .Where(
                            calendarEvent => !calendarEvent.IsAllDay &&
                                             !(calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() >
                                               to.AsStartDate(dayStartShift)) &&
                                             !(calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() <
                                               from.AsStartDate(dayStartShift)))
                        .Select(
                            calendarEvent =>
                            {
                                var activity = createActivity();
                                // The source id joins the group id and the event id with '#',
                                // tying each activity to its group.
                                activity.SourceId = group.GroupId + "#" + calendarEvent.Id;
                                // The location is appended in parentheses only when present:
                                // summary Standup with location Room 2 gives Standup (Room 2).
                                activity.DisplayName = calendarEvent.Summary +
                                                       (string.IsNullOrEmpty(calendarEvent.Location)
                                                           ? ""
                                                           : $" ({calendarEvent.Location})");

                                var description = calendarEvent.Description;
                                activity.TooltipDescription =
                                    activity.DisplayName.GetPluginTooltipDescription(description);
                                activity.DetailsDescription =
                                    activity.DisplayName.GetPluginDetailsDescription(description);
                                activity.IsActive = false;
                                activity.Group = group;

                                if (!calendarEvent.IsAllDay)
                                {
                                    // Times are clipped to the requested range: an event from
                                    // 08:00 to 10:00, with from 09:00 and to 12:00, becomes 09:00
                                    // to 10:00.
                                    activity.StartTime = from > calendarEvent.StartTime.DateTime
                                        ? from
                                        : calendarEvent.StartTime.DateTime;
                                    activity.EndTime = to < calendarEvent.EndTime.DateTime
                                        ? to
                                        : calendarEvent.EndTime.DateTime;
                                }

                                return activity;
                            })
                        .ToArray();
                })
            .ToArray();
    }
}
