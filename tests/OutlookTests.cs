/*
 * Checks the Outlook calendar part with no Outlook to reach: its registrations, and that loading a
 * day or fetching fails. It also checks how Outlook color numbers map to ARGB values and how
 * category strings pick a group. Timeline writes a one-calendar definition with categories turned
 * on and builds the timeline from it.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;

namespace Tests;

public class OutlookTests : IDisposable
{
    private readonly TestHost test = new(typeof(OutlookCalendarPlugin).Assembly);

    public void Dispose() => test.Dispose();

    private OutlookCalendarTimeline Timeline()
    {
        var file = Path.Combine(test.Root, "outlook.json");
        File.WriteAllText(file, """{"type": "ManicTime/OutlookCalendar", "properties": {"OutlookCalendars": [{"Name": "Calendar", "Color": -1}], "UseCategories": true}}""");
        return (OutlookCalendarTimeline)test.Host.Timelines.CreateFromFile(file);
    }

    [Fact]
    public void PluginsListsTheOutlookRegistrations()
    {
        var type = OutlookCalendarPlugin.TimelineTypeName;
        // Unlike the Google part, this part also registers a single-group data loader.
        Assert.Equal(
            [$"timeline type: {type}", $"data loader: {type} SingleGroupActivityTimelineDataLoader", $"source type: {type}",
             $"day view loader: {type} {typeof(OutlookCalendarDayViewLoader).FullName}", $"fetcher: {type} {typeof(OutlookCalendarActivityFetcher).FullName}", $"wizard: {type}"],
            test.Host.DescribePlugins());
    }

    [Fact]
    public void DayViewAndFetchReportAnUnreachableOutlook()
    {
        var timeline = Timeline();
        Assert.Equal("Calendar", Assert.Single(timeline.OutlookCalendars).Name);
        // With no Outlook to reach, both the day view and the fetch throw rather than answering an
        // empty list.
        Assert.ThrowsAny<Exception>(() => test.Host.Timelines.LoadDayView(timeline, new DateTime(2026, 12, 15), TimeSpan.Zero));
        Assert.ThrowsAny<Exception>(() => test.Host.Timelines.Fetch(timeline, new DateTime(2026, 12, 14), new DateTime(2026, 12, 16)));
    }

    [Fact]
    public void OutlookColorsMapToColorsAndUnknownOnesThrow()
    {
        // Only color numbers 0 through 25 map; anything past 25 throws.
        Assert.Equal(unchecked((int)0xFF040506), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(unchecked((int)0xFF434425), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void CategoriesMapToTheGroupOfTheirFirstCategory()
    {
        var groups = new OutlookGroups();
        // With no groups and no default group set, a lookup throws a plain Exception, the exact
        // type Assert.Throws demands.
        Assert.Throws<Exception>(() => groups.GetGroup("Blue"));

        groups.Add(new Group { DisplayName = "Blue" });
        groups.Add(new Group { DisplayName = "Red" });
        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);

        // Only the first name in a comma-separated category list counts. Green is unknown, so the
        // default is answered even though Blue is known. Empty and null also fall back to the
        // default.
        Assert.Equal("Red", groups.GetGroup("Red, Blue").DisplayName);
        Assert.Same(calendar, groups.GetGroup("Green, Blue"));
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup(null));
    }
}
