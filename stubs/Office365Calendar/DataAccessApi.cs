// Stand-in for the Office 365 calendar data access library, which talks to Microsoft Graph. It reads the signed-in
// account's calendars and items from the JSON file that OFFICE365_DATA_FILE names, and picks and filters them as Graph
// would: { "timeZone": "UTC", "calendars": [ { "id", "name", "color", "isDefault", "items": [ { "id", "subject",
// "location", "categories", "isAllDay", "start", "end", "timeZone", "lastModified", "recurrence" } ] } ] }
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        public const string DataFileSetting = "OFFICE365_DATA_FILE";

        public Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            return Task.FromResult(Read(accessToken).Calendars.Select(c => c.Data).ToArray());
        }

        /// <summary>The calendar's items that overlap the range (a calendar view).</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var calendar = Read(accessToken).Calendars.FirstOrDefault(c => c.Data.Id == calendarId)
                ?? throw new InvalidOperationException($"Calendar {calendarId} not found");
            var items = calendar.Items.Select(i => (CalendarItem)i)
                .Where(i => i.Start.ToDateTimeOffset().LocalDateTime < to && i.End.ToDateTimeOffset().LocalDateTime > from);
            foreach (var item in items.OrderBy(i => i.Start.ToDateTimeOffset()))
            {
                await Task.Yield();
                yield return item;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            return Task.FromResult(new Office365TimeZone { TimeZone = Read(accessToken).TimeZone ?? "UTC" });
        }

        private static Mailbox Read(string accessToken)
        {
            // Only a null or empty token is refused here, and any other string reads the file.
            // Microsoft Graph instead checks the token it is sent and answers an invalid one with
            // an error.
            if (string.IsNullOrEmpty(accessToken))
                throw new UnauthorizedAccessException("No access token");
            var path = Environment.GetEnvironmentVariable(DataFileSetting)
                ?? throw new InvalidOperationException($"{DataFileSetting} names no file");
            return JsonSerializer.Deserialize<Mailbox>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        private sealed class Mailbox
        {
            public string TimeZone { get; set; }
            public List<StoredCalendar> Calendars { get; set; } = new();
        }

        private sealed class StoredCalendar
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Color { get; set; }
            public bool IsDefault { get; set; }
            public List<StoredItem> Items { get; set; } = new();

            public Office365CalendarData Data => new() { Id = Id, Name = Name, Color = Color, IsDefault = IsDefault };
        }

        private sealed class StoredItem
        {
            public string Id { get; set; }
            public string Subject { get; set; }
            public string Location { get; set; }
            public List<string> Categories { get; set; }
            public bool IsAllDay { get; set; }
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public string TimeZone { get; set; }
            public DateTimeOffset? LastModified { get; set; }
            public string Recurrence { get; set; }

            public static implicit operator CalendarItem(StoredItem item) => new()
            {
                Id = item.Id,
                Subject = item.Subject,
                Location = new Location { DisplayName = item.Location },
                Categories = item.Categories ?? new List<string>(),
                IsAllDay = item.IsAllDay,
                Start = new DateTimeTimeZone { DateTime = item.Start, TimeZone = item.TimeZone ?? "UTC" },
                End = new DateTimeTimeZone { DateTime = item.End, TimeZone = item.TimeZone ?? "UTC" },
                LastModifiedDateTime = item.LastModified,
                Recurrence = item.Recurrence,
            };
        }
    }

    public static class Office365DefaultCalendarColor
    {
        public static int Get() => unchecked((int)0xFF216EB6);
    }
}

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool IsDefault { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }

        public DateTimeOffset ToDateTimeOffset()
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(TimeZone);
            return new DateTimeOffset(DateTime.SpecifyKind(DateTime, DateTimeKind.Unspecified), zone.GetUtcOffset(DateTime));
        }
    }

    public class StartEnd
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }

        /// <summary>The recurrence rule of a recurring item; null for a single one.</summary>
        public string Recurrence { get; set; }

        /// <summary>The item's times in the time zone, clipped to the range; null when it is outside the range.</summary>
        public StartEnd GetTimes(TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(Start.ToDateTimeOffset(), timeZone).DateTime;
            var end = TimeZoneInfo.ConvertTime(End.ToDateTimeOffset(), timeZone).DateTime;
            if (start >= to || end <= from)
                return null;
            return new StartEnd { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
        }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }
        public CalendarItem[] Items { get; }
    }
}
