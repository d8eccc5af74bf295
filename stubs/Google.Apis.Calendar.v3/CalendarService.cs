// Stand-in for Google.Apis.Calendar.v3: the calendar service with its read-only scope, and the calendar list and
// colour data types that the parts use.
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    /// <summary>The calendar service; it keeps the initializer (its credential) for the requests.</summary>
    public class CalendarService
    {
        public CalendarService(BaseClientService.Initializer initializer)
        {
            HttpClientInitializer = initializer.HttpClientInitializer;
            ApplicationName = initializer.ApplicationName;
        }

        public Google.Apis.Http.IConfigurableHttpClientInitializer HttpClientInitializer { get; }

        public string ApplicationName { get; }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string BackgroundColor { get; set; }
        public string ColorId { get; set; }
    }

    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
        public string Foreground { get; set; }
    }
}
