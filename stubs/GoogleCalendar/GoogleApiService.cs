// Stand-in for the Google calendar access library, which talks to Google Calendar. It reads the account's calendars,
// colours and events from the JSON file that GOOGLE_CALENDAR_FILE names, and picks and filters them by calendar id
// and range as the server would: { "colors": { "1": { "background": "#a4bdfc" } }, "calendars": [ { "id",
// "summary", "description", "backgroundColor", "colorId" } ], "events": [ { "calendarId", "id", "summary",
// "location", "description", "start", "end", "allDay" } ] }. A request needs the signed-in user's token.
using System.Globalization;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public static class GoogleApiService
    {
        public const string DataFileSetting = "GOOGLE_CALENDAR_FILE";

        public static Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            return Task.FromResult<IDictionary<string, ColorDefinition>>(Read(service).Colors);
        }

        public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            return Task.FromResult(new CalendarList { Items = Read(service).Calendars });
        }

        /// <summary>A group per requested calendar with its events that overlap the range.</summary>
        public static Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var account = Read(service);
            var groups = account.Calendars
                .Where(c => calendarIds.Contains(c.Id))
                .Select(c => new CalendarEventGroup
                {
                    Id = c.Id,
                    Title = c.Summary,
                    Color = ParseColor(c.BackgroundColor ?? (c.ColorId != null && colors?.TryGetValue(c.ColorId, out var color) == true ? color.Background : null)),
                    CalendarEvents = account.Events
                        .Where(e => e.CalendarId == c.Id && e.Start < to && e.End > from)
                        .Select(e => new CalendarEvent { Id = e.Id, Summary = e.Summary, Location = e.Location, Description = e.Description, IsAllDay = e.AllDay, StartTime = e.Start, EndTime = e.End })
                        .ToArray(),
                })
                .ToArray();
            return Task.FromResult(groups);
        }

        private static int ParseColor(string color) =>
            color == null ? 0 : unchecked((int)(0xFF000000 | uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber)));

        private static Account Read(CalendarService service)
        {
            // The stub only checks that the credential holds an access token and never sends it
            // anywhere, so any token reads the data. The real Google service sends the token with
            // each request, and the request fails when Google rejects it.
            if (service.HttpClientInitializer is not UserCredential { Token.AccessToken: not null })
                throw new UnauthorizedAccessException("The request is not signed in");
            var path = Environment.GetEnvironmentVariable(DataFileSetting)
                ?? throw new InvalidOperationException($"{DataFileSetting} names no file");
            return JsonSerializer.Deserialize<Account>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        private sealed class StoredEvent
        {
            public string CalendarId { get; set; }
            public string Id { get; set; }
            public string Summary { get; set; }
            public string Location { get; set; }
            public string Description { get; set; }
            public bool AllDay { get; set; }
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
        }

        private sealed class Account
        {
            public Dictionary<string, ColorDefinition> Colors { get; set; } = new();
            public List<CalendarListEntry> Calendars { get; set; } = new();
            public List<StoredEvent> Events { get; set; } = new();
        }
    }
}
