using System;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    /// <summary>
    /// A calendar event as the day view loader and the activity fetcher read it.
    /// </summary>
    public class Office365CalendarEvent {
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Category { get; set; }
        public DateTimeOffset? LastUpdate { get; set; }
        public string UniqueId { get; set; }
        public string Rrule { get; set; }
    }
}
