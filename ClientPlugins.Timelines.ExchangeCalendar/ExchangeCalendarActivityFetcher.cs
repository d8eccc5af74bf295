/*
 * Turns Office 365 calendar events into timeline activities for a requested range. Enumerate reads
 * the calendar settings from the timeline's arguments and asks the calendar service for each
 * configured source's events. Each event becomes an activity with name, location, keys, tags and
 * recurrence data, collected by event id and yielded ordered by end time. Because Enumerate is an
 * iterator, nothing is fetched until enumeration starts, and every source is read in full before
 * the first activity is returned.
 */
#pragma warning disable CS1591

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Retrieves activities for calendars.
/// </summary>
public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ExchangeCalendarActivityFetcher"/> class.
	/// </summary>
	/// <param name="timelineEntityFactory">Factory for creating entities requested by manictime timelines.</param>
	public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
	{
		this.timelineEntityFactory = timelineEntityFactory;
		this.credentials = credentials;
		this.office365CalenderService = office365CalenderService;
		this.iIpe = iIpe;
		this.globalAppSettings = globalAppSettings;
	}

	private readonly ITimelineEntityFactory timelineEntityFactory;
	private readonly Office365Credentials credentials;
	private readonly Office365CalendarService office365CalenderService;
	private readonly IPE iIpe;
	private readonly GlobalAppSettings globalAppSettings;

	/// <summary>
	/// Enumerates activities for the timeline;
	/// </summary>
	/// <param name="timeline">Timeline to retrieve activities for.</param>
	/// <param name="startDate">Start of the range to load activities for.</param>
	/// <param name="endDate">End of the range to load activities for.</param>
	public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
	{
		// One group and one activity template are created per call, and every event below spawns
		// its own activity from this template within this group.
		var group = timelineEntityFactory.Create<Group>(timeline);
		var activity = timelineEntityFactory.Create<Activity>(timeline);
		var eventStartDate = startDate.ConvertToDateTime(CultureInfo.CurrentCulture);
		var eventEndDate = endDate.ConvertToDateTime(CultureInfo.CurrentCulture);

		// Keyed by the event's unique id, so an event returned more than once, for example by two
		// sources, ends up as one activity: the one written last wins.
		var uniqueCalendarEvents = new Dictionary<string, Activity>();

		CalendarSourceTimelineArgs calenderTimelineArgs = new(timeline.Args);
		CalendarLoadingDateField calendarLoadingDateField = calenderTimelineArgs.LoadingDateField;

		// Read once, so the age cutoff below is the same for every event in this call.
		var time = TimeProviders.Live.Now;

		foreach (CalendarSource source in calenderTimelineArgs.Sources)
		{
			foreach (var calEvent in office365CalenderService.GetCalendarEvents(TimeRange.Until(eventStartDate, eventEndDate), calenderTimelineArgs.ProcessRecurrences, source, true, calendarLoadingDateField, CancellationToken.None))
			{
				var startTime = calEvent.StartTime;
				var endTime = calEvent.EndTime;

				if (source.RemoveUntilDays > 0)
				{
					// When loading by update time the cutoff uses RemoveUntilUpdatedDays instead,
					// but this branch is still entered only when RemoveUntilDays is positive.
					var daysToRemove = source.RemoveUntilDays;
					if (calendarLoadingDateField == CalendarLoadingDateField.EventUpdateTime)
						daysToRemove = source.RemoveUntilUpdatedDays;

					// Skips events that ended before now minus the cutoff: with 30 days and now at
					// noon on the 31st, an event ending at 11:00 on the 1st is dropped and one
					// ending at 13:00 is kept.
					if (time.AddDays(-daysToRemove) > endTime)
						continue;
				}

				var calendarActivity = activity.CreateActivity(group);
				calendarActivity.StartTime = startTime.UtcDateTime;
				calendarActivity.EndTime = endTime.UtcDateTime;
				calendarActivity.GroupName = source.Name;

				var subject = calEvent.Subject;
				// A blank pattern or the catch-all .* leaves the subject unchanged; otherwise
				// every case-insensitive match is replaced with SubjectReplaceWith.
				if (!string.IsNullOrWhiteSpace(source.SubjectReplaceStr) && source.SubjectReplaceStr != ".*")
					subject = System.Text.RegularExpressions.Regex.Replace(calEvent.Subject, source.SubjectReplaceStr, source.SubjectReplaceWith, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

				// The source name is the fallback, so an event whose subject is empty or blank
				// after replacement is still named.
				calendarActivity.Name = source.Name;
				if (!string.IsNullOrWhiteSpace(subject))
				{
					calendarActivity.Name = subject;
					calendarActivity.AppendKeys(subject, subject);
				}

				if (!string.IsNullOrWhiteSpace(calEvent.Location))
				{
					calendarActivity.Location = calEvent.Location;
					calendarActivity.AppendKeys("l:" + calEvent.Location);
				}

				calendarActivity.AppendKeys(source.Name);
				// Any positive tracking level adds a key tying the activity to this timeline's
				// source name.
				if (source.Tracking > 0)
					calendarActivity.AppendKeys("-manictime", timeline.Source.Name);
				// The source tags and the event category are joined by a semicolon, so the result
				// always contains at least one semicolon.
				calendarActivity.Tags = source.Tags + ";" + calEvent.Category;

				calendarActivity.ActivityRecord.LastUpdateTime = DataType.Convert(calEvent.LastUpdate, DataType.DateTime);

				// Cleared first and set to the event id only at tracking level 3.
				calendarActivity.RawDataId = null;
				if (source.Tracking == 3)
					calendarActivity.RawDataId = calEvent.UniqueId;

				// Recurring events keep their rule and their own start as the original start,
				// while all other events have both cleared.
				if (!string.IsNullOrEmpty(calEvent.Rrule))
				{
					calendarActivity.ActivityRecord.RRule = calEvent.Rrule;
					calendarActivity.ActivityRecord.OriginalStartTime = DataType.Convert(calEvent.StartTime, DataType.DateTime);
				}
				else
				{
					calendarActivity.ActivityRecord.RRule = null;
					calendarActivity.ActivityRecord.OriginalStartTime = null;
				}

				calendarActivity.ActivityRecord.OptionalData = null;
				calendarActivity.ActivityRecord.OptionalData2 = null;
				calendarActivity.ActivityRecord.OptionalData3 = calendarLoadingDateField.ToString();

				uniqueCalendarEvents[calEvent.UniqueId] = calendarActivity;
			}
		}

		// Sorting happens only after every source has been read, so the caller receives the
		// deduplicated set ordered by end time rather than in service order.
		foreach (var act in uniqueCalendarEvents.Values.OrderBy(a => a.EndTime))
			yield return act;
	}
}
