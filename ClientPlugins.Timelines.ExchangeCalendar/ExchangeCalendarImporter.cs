/*
 * Turns calendar entries into timeline activities for a requested range. The public GetEvents
 * picks a source from the timeline. Stored server credentials go through the legacy Exchange
 * service, and otherwise an access token goes through the Office 365 service. Both fetch a widened
 * window and pass the items to a private overload. Each overload drops items outside the range,
 * builds a display name from subject, location and categories, and clips or stretches times. It
 * also attaches the items to shared groups, and all-day items become inactive activities spanning
 * the whole range.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar.Models;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ActivityExtensions = Finkit.ManicTime.Shared.Reporting.ActivityReport.ActivityReportActivityDisplayExtensions;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public static class ExchangeCalendarImporter
	{
		/// <summary>
		/// Credentials take precedence over an access token, and with neither an exception is
		/// thrown. The Office 365 path blocks on its async calls through Result.
		/// </summary>
		public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
		{
			if (timeline.Properties.TryGetValue("EmailServer", out object emailServer)
				&& timeline.Properties.TryGetValue("Username", out object username)
				&& timeline.Properties.TryGetValue("Password", out object password))
			{
				// The fetch runs from two days before from to one day after to, and the overload's
				// filters drop items outside the range.
				var calendarItems = ExchangeCalendarService.GetCalendarItems((string)emailServer, (string)username, decryptPassword((string)password), from.AddDays(-2), to.AddDays(1));
				return GetEvents(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
			}
			else if (timeline.AccessToken != null)
			{
				var calendarsW365 = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-2), to.AddDays(1), timeline).ToArrayAsync().Result;
				var timezone = office365CalenderService.GetTimezoneSetting(timeline).Result;
				// When no calendars are selected, every calendar gets the default group, and
				// otherwise each gets a group named and coloured after its calendar.
				return GetEvents(getNewActivity, getNewGroup, calendarsW365, from, to, dayStartShift, timezone, timeline.SelectedCalendars.IsNullOrEmpty());
			}
			throw new Exception("Missing authentication credentials for Exchange calendar");
		}

		private static Activity[] GetEvents(
			Func<Activity> getNewActivity, Func<Group> getNewGroup,
			CalendarWithItems[] calendarWithItems, DateTime from, DateTime to,
			TimeSpan dayStartShift, Office365TimeZone timeZone, bool createSeparateGroups)
		{
			var activitiesToImport = new List<Activity>();
			// FindSystemTimeZoneById throws if the mailbox time zone id is unknown to the system.
			var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
			foreach (var calendar in calendarWithItems)
			{
				// getNewGroup is called once per calendar, so all items of a calendar share one
				// group.
				var group = createSeparateGroups
					? getNewGroup().ResetGroup()
					: getNewGroup().SetGroupData(calendar.CalendarData.Name, calendar.CalendarData.Color);
				var events = calendar.Items;
				for (var i = 0; i < events.Length; i++)
				{
					var calendarItem = events[i];
					// An all-day item is kept only when its start equals from shifted by
					// dayStartShift, so it appears for that day only.
					if (calendarItem.IsAllDay
						&& from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
					{
						continue;
					}

					// A null result drops a timed item, while all-day items ignore it because
					// their times come from from and to.
					var startEnd = calendarItem.GetTimes(timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
					if (calendarItem.IsAllDay == false && startEnd == null)
					{
						continue;
					}

					var ev = getNewActivity();
					ev.SourceId = calendarItem.Id;
					// For example, subject "Standup", location "Room 1" and categories Work and
					// Team give "Standup (Room 1) (Work, Team)".
					ev.DisplayName = calendarItem.Subject
						+ (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" ({calendarItem.Location.DisplayName})")
						+ (calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? $" ({string.Join(", ", calendarItem.Categories)})" : "");
					string details = calendarItem.Subject;
					ev.DetailsDescription = ActivityExtensions.GetPluginDetailsDescription(ev.DisplayName, details);
					ev.TooltipDescription = ActivityExtensions.GetPluginTooltipDescription(ev.DisplayName, details);
					ev.Group = group;
					if (calendarItem.IsAllDay)
					{
						// All-day items cover the whole requested range and are marked inactive.
						ev.StartTime = from;
						ev.EndTime = to;
						ev.IsActive = false;
					}
					else
					{
						ev.StartTime = startEnd.StartTime;
						ev.EndTime = startEnd.EndTime;
					}
					activitiesToImport.Add(ev);
				}
			}

			return activitiesToImport.ToArray();
		}

		private static Activity[] GetEvents(
			Func<Activity> getNewActivity, Func<Group> getNewGroup,
			Exchange365WS.CalendarItemType[] calendarItems, DateTime from, DateTime to,
			TimeSpan dayStartShift)
		{
			// A single default group is shared by every item from the legacy service.
			var group = getNewGroup();
			group.Color = ColorHelper.RgbValuesToColor(0xdd, 0xdd, 0xdd);
			var activitiesToImport = new List<Activity>();
			group.SourceId = "Exchange Calendar";
			group.DisplayName = "Exchange Calendar";
			group.DisplayKey = group.DisplayName;
			for (var i = 0; i < calendarItems.Length; i++)
			{
				var calendarItem = calendarItems[i];
				if (calendarItem.IsAllDayEvent
					&& from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToClockLocalTime())
				{
					continue;
				}

				// A timed item must overlap the unshifted range, so one ending at or before from
				// or starting at or after to is skipped.
				if (!calendarItem.IsAllDayEvent
					&& (calendarItem.End.ToClockLocalTime() <= from || calendarItem.Start.ToClockLocalTime() >= to))
				{
					continue;
				}

				var ev = getNewActivity();
				ev.SourceId = calendarItem.ItemId.Id;
				ev.DisplayName = calendarItem.Subject
					+ (string.IsNullOrEmpty(calendarItem.Location) ? "" : $" ({calendarItem.Location})")
					+ (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" ({string.Join(", ", calendarItem.Categories)})");
				string details = calendarItem.Subject;
				ev.DetailsDescription = ActivityExtensions.GetPluginDetailsDescription(ev.DisplayName, details);
				ev.TooltipDescription = ActivityExtensions.GetPluginTooltipDescription(ev.DisplayName, details);
				ev.Group = group;
				if (calendarItem.IsAllDayEvent)
				{
					ev.StartTime = from;
					ev.EndTime = to;
					ev.IsActive = false;
				}
				else
				{
					// Times are clipped to the range, so an item from 08:00 to 10:00 in a range
					// from 09:00 to 17:00 becomes 09:00 to 10:00.
					ev.StartTime = from > calendarItem.Start.ToClockLocalTime() ? from : calendarItem.Start.ToClockLocalTime();
					ev.EndTime = to < calendarItem.End.ToClockLocalTime() ? to : calendarItem.End.ToClockLocalTime();
				}

				activitiesToImport.Add(ev);
			}

			return activitiesToImport.ToArray();
		}

		private static Group SetGroupData(this Group group, string name, string color)
		{
			group.DisplayName = name;
			group.DisplayKey = group.DisplayName;
			// A calendar without a colour falls back to the same light grey as the default group.
			group.Color = color == null ? ColorHelper.RgbValuesToColor(0xdd, 0xdd, 0xdd) : color.ToRgb();
			group.SourceId = name;
			return group;
		}

		/// <summary>
		/// Applies the default name, source id and grey colour also used by the legacy path.
		/// </summary>
		private static Group ResetGroup(this Group group)
		{
			group.DisplayName = "Exchange Calendar";
			group.DisplayKey = group.DisplayName;
			group.Color = ColorHelper.RgbValuesToColor(0xdd, 0xdd, 0xdd);
			group.SourceId = "Exchange Calendar";
			return group;
		}
	}
}
