/*
 * A timeline type whose settings (group color, calendars to show, timeline key) are kept in the
 * inherited Properties store, not in fields; each property reads through GetPropertyValueOrDefault
 * and writes by key, using its public name constant as the key.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>
        /// The constant strings are the keys into Properties, so renaming one means values stored
        /// under the old key are no longer read.
        /// </summary>
        public const string GroupColorPropertyName = "GroupColor";
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(GroupColorPropertyName);
            set => Properties[GroupColorPropertyName] = value;
        }
        public const string CalendarsToShowPropertyName = "CalendarsToShow";
        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(CalendarsToShowPropertyName);
            set => Properties[CalendarsToShowPropertyName] = value;
        }

        public const string TimelineKeyPropertyName = "TimelineKey";
        public string TimelineKey
        {
            get => GetPropertyValueOrDefault<string>(TimelineKeyPropertyName);
            set => Properties[TimelineKeyPropertyName] = value;
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
    }
}
