using System.Security.Cryptography;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using HostStandIn;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

public class ExchangeTests : IDisposable
{
    private static readonly DateTime Today = DateTime.Today;
    private readonly TestHost test = new(typeof(ExchangeCalendarPlugin).Assembly);

    public ExchangeTests()
    {
        // Local sortable times, for example At(-1, 13) is yesterday at 13:00. The mailbox time
        // zone is the local one, so they read back at the same clock times.
        string At(int days, int hours) => Today.AddDays(days).AddHours(hours).ToString("s");
        var mailbox = new
        {
            timeZone = TimeZoneInfo.Local.Id,
            calendars = new object[]
            {
                new
                {
                    // Each item has a role. e1 carries the prefix the source strips, e2 has no
                    // subject and a weekly rule, and e3 is all day. e4 lies ten days back, and e5
                    // lies five days ahead but was modified today. Home has no colour.
                    id = "cal-work", name = "Work", color = "#3366CC", isDefault = true, items = new object[]
                    {
                        new { id = "e1", subject = "[ext] Planning", location = "Room 1", categories = new[] { "Blue", "Project" }, start = At(0, 9), end = At(0, 10), lastModified = At(-20, 8) },
                        new { id = "e2", subject = "", start = At(-1, 13), end = At(-1, 14), recurrence = "FREQ=WEEKLY" },
                        new { id = "e3", subject = "Holiday", isAllDay = true, start = At(0, 0), end = At(1, 0) },
                        new { id = "e4", subject = "Old", start = At(-10, 9), end = At(-10, 10) },
                        new { id = "e5", subject = "Far", start = At(5, 9), end = At(5, 10), lastModified = At(0, 8) },
                    },
                },
                new { id = "cal-home", name = "Home", items = new object[] { new { id = "h1", subject = "Dentist", start = At(0, 16), end = At(0, 17) } } },
            },
        };
        File.WriteAllText(Path.Combine(test.Root, "office.json"), JsonSerializer.Serialize(mailbox));
        Environment.SetEnvironmentVariable(DataAccessApi.DataFileSetting, Path.Combine(test.Root, "office.json"));
    }

    public void Dispose() => test.Dispose();

    private ExchangeCalendarTimeline Timeline(object properties, int removeUntilDays = 0, string loadingDateField = "EventTime")
    {
        var file = Path.Combine(test.Root, "exchange.json");
        var args = new { sources = new[] { new { name = "Work", tags = "work", tracking = 3, removeUntilDays, subjectReplaceStr = "^\\[ext\\] ", subjectReplaceWith = "" } }, loadingDateField };
        File.WriteAllText(file, JsonSerializer.Serialize(new { type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName, properties, args }));
        var timeline = (ExchangeCalendarTimeline)test.Host.Timelines.CreateFromFile(file);
        // Only timelines carrying an access token register it. The EWS timelines leave the global
        // credentials as they were.
        if (timeline.AccessToken != null)
            test.Host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);
        return timeline;
    }

    private static object Token(params string[] selected) =>
        new { AccessToken = "token-1", ValidUntilUtc = "2099-01-01T00:00:00Z", SerializedTokenCache = Array.Empty<int>(), SelectedCalendars = selected };

    private static string Day(int days, int hours) => Today.AddDays(days).AddHours(hours).ToString("yyyy-MM-dd HH:mm");

    [Fact]
    public void PluginsListsTheExchangeRegistrations()
    {
        var type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        Assert.Equal(
            [$"timeline type: {type}", $"source type: {type}", $"day view loader: {type} {typeof(ExchangeCalendarDayViewLoader).FullName}",
             $"fetcher: {type} {typeof(ExchangeCalendarActivityFetcher).FullName}", $"wizard: {type}"],
            test.Host.DescribePlugins());
    }

    [Fact]
    public void DayViewAnswersTheSourceCalendarsEventsAroundTheDay()
    {
        // Yesterday's e2 is included, but e4, e5 and Home's h1 are not. e2's empty subject shows
        // as Work, e1 loses its [ext] prefix, and rows come in start order.
        var activities = test.Host.Timelines.LoadDayView(Timeline(Token()), Today, TimeSpan.Zero).Select(TimelineRegistry.Describe);
        Assert.Equal(
            [$"{Day(-1, 13)} - {Day(-1, 14)} | Work | Work", $"{Day(0, 0)} - {Day(1, 0)} | Holiday | Work", $"{Day(0, 9)} - {Day(0, 10)} | Planning | Work | location=Room 1"],
            activities);
    }

    [Fact]
    public void FetchAnswersActivitiesOrderedByEndAndLeavesOutOldOnes()
    {
        var timeline = Timeline(Token(), removeUntilDays: 5);
        // removeUntilDays 5 leaves out e4, even though the range starts twelve days back. Rows are
        // ordered by end, so e3, which ends at midnight tomorrow, comes last.
        var activities = test.Host.Timelines.Fetch(timeline, Today.AddDays(-12), Today.AddDays(1)).Select(TimelineRegistry.Describe);
        Assert.Equal(
            [$"{Day(-1, 13)} - {Day(-1, 14)} | Work | Work | keys=Work,-manictime, | tags=work; | rawDataId=e2 | rrule=FREQ=WEEKLY | originalStart={Day(-1, 13)}",
             $"{Day(0, 9)} - {Day(0, 10)} | Planning | Work | location=Room 1 | keys=Planning,Planning,l:Room 1,Work,-manictime, | tags=work;Blue;Project | rawDataId=e1",
             $"{Day(0, 0)} - {Day(1, 0)} | Holiday | Work | keys=Holiday,Holiday,Work,-manictime, | tags=work; | rawDataId=e3"],
            activities);
    }

    [Fact]
    public void FetchByUpdateTimeAnswersTheEventsUpdatedInTheRange()
    {
        var timeline = Timeline(Token(), loadingDateField: "EventUpdateTime");
        // By update time only e5, modified today at 08:00, falls in the range, although the event
        // is five days ahead. e1 was modified twenty days back, and the others have no
        // modification time.
        Assert.Equal(
            [$"{Day(5, 9)} - {Day(5, 10)} | Far | Work | keys=Far,Far,Work,-manictime, | tags=work; | rawDataId=e5"],
            test.Host.Timelines.Fetch(timeline, Today.AddDays(-1), Today.AddDays(1)).Select(TimelineRegistry.Describe));
    }

    /// <summary>
    /// The range runs from midnight to one tick before the next midnight. The decrypt function
    /// turns only sealed into secret and throws for anything else.
    /// </summary>
    private Activity[] Import(ExchangeCalendarTimeline timeline) =>
        ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), Today, Today.AddDays(1).AddTicks(-1),
            test.Host.Services.GetRequiredService<Office365CalendarService>(), password => password == "sealed" ? "secret" : throw new CryptographicException(), TimeSpan.Zero);

    private static string Imported(Activity a) => $"{a.StartTime:HH:mm}-{a.EndTime:HH:mm} {a.DisplayName} [{a.Group.DisplayName} #{a.Group.Color:X8}]{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void ImporterAnswersTheSelectedCalendarsEvents()
    {
        // The importer keeps the [ext] prefix and appends location and categories. The all-day e3
        // is clipped to 23:59 and marked inactive. Home, with no colour, gets FFDDDDDD, while
        // #3366CC prints as FF3366CC.
        Assert.Equal(
            ["00:00-23:59 Holiday [Work #FF3366CC] inactive", "09:00-10:00 [ext] Planning (Room 1) (Blue, Project) [Work #FF3366CC]", "16:00-17:00 Dentist [Home #FFDDDDDD]"],
            Import(Timeline(Token("cal-work", "cal-home"))).Select(Imported).Order());
        // With no calendars selected, only Work's events come back, grouped under Exchange
        // Calendar.
        Assert.Equal(
            ["00:00-23:59 Holiday [Exchange Calendar #FFDDDDDD] inactive", "09:00-10:00 [ext] Planning (Room 1) (Blue, Project) [Exchange Calendar #FFDDDDDD]"],
            Import(Timeline(Token())).Select(Imported).Order());
    }

    [Fact]
    public void ImporterReadsThroughTheLegacyApiOrFailsWithoutCredentials()
    {
        // Only w1, clipped from an hour before midnight to 00:00-01:00, and the all-day w2 fall in
        // today. w3 and w4 lie outside it.
        var items = new[]
        {
            new { id = "w1", subject = "Review", location = "Lab", categories = new[] { "Red" }, start = Today.AddHours(-1), end = Today.AddHours(1), isAllDayEvent = false },
            new { id = "w2", subject = "Off", location = (string)null, categories = (string[])null, start = Today, end = Today.AddDays(1), isAllDayEvent = true },
            new { id = "w3", subject = "Before", location = (string)null, categories = (string[])null, start = Today.AddHours(-10), end = Today.AddHours(-9), isAllDayEvent = false },
            new { id = "w4", subject = "After", location = (string)null, categories = (string[])null, start = Today.AddHours(33), end = Today.AddHours(34), isAllDayEvent = false },
        };
        File.WriteAllText(Path.Combine(test.Root, "ews.json"), JsonSerializer.Serialize(items));
        Environment.SetEnvironmentVariable(ExchangeServicePortTypeClient.ItemsFileSetting, Path.Combine(test.Root, "ews.json"));

        Assert.Equal(
            ["00:00-01:00 Review (Lab) (Red) [Exchange Calendar #FFDDDDDD]", "00:00-23:59 Off [Exchange Calendar #FFDDDDDD] inactive"],
            Import(Timeline(new { EmailServer = "mail", Username = "me", Password = "sealed" })).Select(Imported).Order());
        Assert.Equal("Missing authentication credentials for Exchange calendar", Assert.Throws<Exception>(() => Import(Timeline(new { }))).Message);
    }
}
