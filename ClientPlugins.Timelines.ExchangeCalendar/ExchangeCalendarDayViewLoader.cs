/*
 * Loads Office 365 calendar events for the day view on a background work item and hands the result
 * back through a callback. For each requested timeline it reads the calendar settings from the
 * timeline's arguments and fetches every source's events over a range padded by a day on each
 * side. Each event becomes a light activity carrying only its times, group, name and location.
 * Results for all timelines are reported together in one callback, or an exception is reported
 * instead.
 */
#pragma warning disable CS1591
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Folders;
using System;
using System.Collections.Generic;
using Exception = System.Exception;
using IPE = Finkit.ManicTime.Common.Servers.Repositories.IPE;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Interacts with day view.
/// </summary>
public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ExchangeCalendarDayViewLoader"/> class.
	/// </summary>
	/// <param name="timelineEntityFactory">Factory for creating entities requested by manictime timelines.</param>
	public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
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
	/// Begins loading of the day view.
	/// </summary>
	/// <param name="timelinesWithTimestamps">Timelines to load activities for.</param>
	/// <param name="fromLocalTime">Local time greater than or equal to start of all activities to load.</param>
	/// <param name="toLocalTime">Local time less than or equal to end of all activities to load.</param>
	/// <param name="onLoadComplete">Completion action.</param>
	public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
	{
		// The call returns at once, and onLoadComplete runs on the worker thread, not the
		// caller's.
		ThreadHelper.QueueUserWorkItem(() =>
		{
			try
			{
				// Filled timeline by timeline; a failure on any timeline discards everything
				// gathered so far, because the catch reports only the exception.
				Dictionary<Timeline, DayViewLoadResult> result = [];
				foreach (var timeline in timelinesWithTimestamps.Keys)
				{
					var group = timelineEntityFactory.Create<Group>(timeline);
					var activity = timelineEntityFactory.Create<Activity>(timeline);

					List<Activity> calendarActivities = [];

					CalendarSourceTimelineArgs calenderTimelineArgs = new(timeline.Args);
					CalendarLoadingDateField calendarLoadingDateField = calenderTimelineArgs.LoadingDateField;

					// Pads the range to whole days, one day on each side: 14:00 to 17:00 on the
					// 10th becomes midnight of the 9th to midnight of the 11th.
					var eventStartDate = fromLocalTime.AddDays(-1).Date;
					var eventEndDate = toLocalTime.AddDays(1).Date;
					var time = TimeProviders.Live.Now;

					foreach (CalendarSource source in calenderTimelineArgs.Sources)
					{
						foreach (var calEvent in office365CalenderService.GetCalendarEvents(TimeRange.Until(eventStartDate, eventEndDate), calenderTimelineArgs.ProcessRecurrences, source, false, calendarLoadingDateField, default))
						{
							var startTime = calEvent.StartTime;
							var endTime = calEvent.EndTime;

							// Only RemoveUntilDays is used here, whatever the loading date field,
							// and events ending before now minus that many days are skipped.
							if (source.RemoveUntilDays > 0)
							{
								if (time.AddDays(-source.RemoveUntilDays) > endTime)
									continue;
							}

							var calendarActivity = activity.CreateActivity(group);
							calendarActivity.StartTime = startTime.UtcDateTime;
							calendarActivity.EndTime = endTime.UtcDateTime;
							calendarActivity.GroupName = source.Name;

							var subject = calEvent.Subject;
							if (!string.IsNullOrWhiteSpace(source.SubjectReplaceStr) && source.SubjectReplaceStr != ".*")
								subject = System.Text.RegularExpressions.Regex.Replace(calEvent.Subject, source.SubjectReplaceStr, source.SubjectReplaceWith, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

							// Falls back to the source name when the subject is empty or blank
							// after replacement.
							calendarActivity.Name = source.Name;
							if (!string.IsNullOrWhiteSpace(subject))
								calendarActivity.Name = subject;

							if (!string.IsNullOrWhiteSpace(calEvent.Location))
								calendarActivity.Location = calEvent.Location;

							// No deduplication by event id happens here, so an event returned by
							// two sources is added twice.
							calendarActivities.Add(calendarActivity);
						}
					}

					// Each timeline gets its activities, an empty folder array and null as the
					// third value.
					result[timeline] = new(calendarActivities.ToArray(), new Folder[0], null);
				}

				onLoadComplete(result, null);
			}
			catch (Exception e)
			{
				// Each callback has exactly one of result or exception set to a non-null value.
				onLoadComplete(null, e);
			}
		});
	}
}
