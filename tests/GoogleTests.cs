/*
 * Drives the Google calendar part through the host against a local account file and a stored
 * sign-in token. It checks the part's registrations, its day view, its importer and its fetch. The
 * constructor lays the token in the data folder before the host starts, and writes the account's
 * colors, calendars and events to a JSON file named by an environment setting. It also writes a
 * timeline definition that shows two of the three calendars. Each test builds the timeline from
 * that definition and compares the answered activities as text.
 */
using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using HostStandIn;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

public class GoogleTests : IDisposable
{
    private readonly TestHost test;

    public GoogleTests()
    {
        // A sign-in leaves the user's token in the part's data store under the timeline key.
        test = new TestHost(dir => File.WriteAllText(
            Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "ClientPlugins.Timelines.GoogleCalendar")).FullName, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key-1"),
            """{"access_token": "token", "token_type": "Bearer", "expires_in": 3599, "refresh_token": "refresh", "IssuedUtc": "2026-12-15T08:00:00Z"}"""),
            typeof(GoogleCalendarPlugin).Assembly);
        // The team calendar has no background color of its own, only a colorId, so its events take
        // the color listed under that id. The home calendar is left out of the timeline, so the
        // dentist event must never appear.
        var account = new
        {
            colors = new Dictionary<string, object> { ["3"] = new { background = "#33AA55" } },
            calendars = new object[] { new { id = "work", summary = "Work", backgroundColor = "#3366CC" }, new { id = "team", summary = "Team", colorId = "3" }, new { id = "home", summary = "Home" } },
            events = new object[]
            {
                new { calendarId = "work", id = "g1", summary = "Standup", location = "Room 2", start = "2026-12-15T09:00:00", end = "2026-12-15T09:15:00" },
                new { calendarId = "work", id = "g2", summary = "Late", start = "2026-12-15T23:00:00", end = "2026-12-16T01:00:00" },
                new { calendarId = "team", id = "g3", summary = "Offsite", allDay = true, start = "2026-12-15T00:00:00", end = "2026-12-16T00:00:00" },
                new { calendarId = "team", id = "g4", summary = "Retro", start = "2026-12-14T15:00:00", end = "2026-12-14T16:00:00" },
                new { calendarId = "home", id = "g5", summary = "Dentist", start = "2026-12-15T16:00:00", end = "2026-12-15T17:00:00" },
            },
        };
        File.WriteAllText(Path.Combine(test.Root, "google-data.json"), JsonSerializer.Serialize(account));
        Environment.SetEnvironmentVariable(GoogleApiService.DataFileSetting, Path.Combine(test.Root, "google-data.json"));
        // The timeline key matches the suffix of the token file's name.
        File.WriteAllText(Path.Combine(test.Root, "google.json"), """{"type": "ManicTime/GoogleCalendar", "properties": {"TimelineKey": "key-1", "CalendarsToShow": ["work", "team"]}}""");
    }

    public void Dispose() => test.Dispose();

    /// <summary>
    /// Drops the sourceId field so the expected strings don't depend on it.
    /// </summary>
    private static string Describe(Activity activity) =>
        string.Join(" | ", TimelineRegistry.Describe(activity).Split(" | ").Where(f => !f.StartsWith("sourceId=")));

    [Fact]
    public void PluginsListsTheGoogleRegistrations()
    {
        var type = GoogleCalendarPlugin.TimelineTypeName;
        Assert.Equal(
            [$"timeline type: {type}", $"source type: {type}", $"day view loader: {type} {typeof(GoogleCalendarDayViewLoader).FullName}",
             $"fetcher: {type} {typeof(GoogleCalendarActivityFetcher).FullName}", $"wizard: {type}"],
            test.Host.DescribePlugins());
    }

    [Fact]
    public void DayViewAnswersTheChosenCalendarsTimedEventsOfTheDay()
    {
        var timeline = test.Host.Timelines.CreateFromFile(Path.Combine(test.Root, "google.json"));
        // Only the chosen day's timed events from shown calendars appear: the all-day event and
        // the previous day's event are left out. The event running past midnight is cut at 23:59,
        // and #3366CC gains a full alpha byte.
        Assert.Equal(
            ["2026-12-15 09:00 - 2026-12-15 09:15 | Standup (Room 2) | Work | color=#FF3366CC | inactive=true",
             "2026-12-15 23:00 - 2026-12-15 23:59 | Late | Work | color=#FF3366CC | inactive=true"],
            test.Host.Timelines.LoadDayView(timeline, new DateTime(2026, 12, 15), TimeSpan.Zero).Select(Describe));

        var importer = test.Host.Services.GetRequiredService<GoogleCalendarImporter>();
        // The end is one tick before midnight, so the range covers both whole days, yet the
        // all-day event still doesn't come back. Names are sorted so the check doesn't depend on
        // the importer's order.
        Assert.Equal(["Late", "Retro", "Standup (Room 2)"],
            importer.GetEvents("key-1", () => new Group(), () => new Activity(), ["work", "team"], new DateTime(2026, 12, 14), new DateTime(2026, 12, 16).AddTicks(-1)).Select(a => a.DisplayName).Order());
    }

    [Fact]
    public void FetchAnswersEachDaysEventsLatestEndFirst()
    {
        var timeline = test.Host.Timelines.CreateFromFile(Path.Combine(test.Root, "google.json"));
        // Days come in ascending order, and within a day the later-ending event comes first.
        Assert.Equal(
            ["2026-12-14 15:00 - 2026-12-14 16:00 | Retro | Team | color=#FF33AA55 | inactive=true",
             "2026-12-15 23:00 - 2026-12-15 23:59 | Late | Work | color=#FF3366CC | inactive=true",
             "2026-12-15 09:00 - 2026-12-15 09:15 | Standup (Room 2) | Work | color=#FF3366CC | inactive=true"],
            test.Host.Timelines.Fetch(timeline, new DateTime(2026, 12, 14), new DateTime(2026, 12, 16)).Select(Describe));
    }
}
