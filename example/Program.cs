// The start: a thin command line over the host's part (PluginHost), one line of plain text per result.
using System.Globalization;
using System.Text.RegularExpressions;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using HostStandIn;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

// Each part is an assembly picked out through one of its public types. PluginHost loads every
// part's configurators and plugin classes from these.
var parts = new[]
{
    typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
    typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever).Assembly,
    typeof(Plugins.Brave.BravePluginServiceConfigurator).Assembly,
    typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    typeof(Plugins.MsProject.MsProjectRetriever).Assembly,
    typeof(Plugins.Socket.SocketDocumentRetreiver).Assembly,
};

// Disposing the host at exit disposes the plugins and the service container.
using var host = new PluginHost(parts);
// Command-line arguments run as a single command. Without any, each line read from input is one
// command until input ends.
if (args.Length > 0)
{
    Run(args);
}
else
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        // Splits on whitespace but keeps a quoted run as one argument without its quotes: document
        // brave --title "New Tab" gives document, brave, --title and New Tab.
        Run(Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray());
    }
}

void Run(string[] command)
{
    if (command.Length == 0)
        return;
    try
    {
        // The foreach sits inside the try, so errors raised while a lazy result is enumerated are
        // also caught. Lines printed before the error stay printed.
        foreach (var result in Execute(command[0], command.Skip(1).ToArray()))
            Console.WriteLine(result);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
    }
}

IEnumerable<string> Execute(string name, string[] arguments)
{
    // Gives the argument right after the first occurrence of the option, or null when the option
    // is absent or last.
    string Option(string option) => arguments.SkipWhile(a => a != option).Skip(1).FirstOrDefault();
    // A value that is not an integer makes int.Parse throw, which Run reports as an error line.
    int? Number(string option) => Option(option) is { } text ? int.Parse(text) : null;

    switch (name)
    {
        case "plugins":
            return host.DescribePlugins();
        case "document":
            var documents = host.GetDocuments(new ApplicationInfo
            {
                ProcessName = arguments[0],
                ProcessId = Number("--pid"),
                ProductMajorPart = Number("--version"),
                WindowTitle = Option("--title"),
                WindowHandle = Number("--window") ?? 0,
            }).Select(d => $"{d.Source}: {d.Document}").ToList();
            return documents.Count > 0 ? documents : ["no document"];
        case "status":
            var process = new ActiveProcess { ProcessName = arguments[0], ProcessId = Number("--pid"), ProductMajorPart = Number("--version") };
            var statuses = host.GetStatuses(process, Number("--window") ?? 0).Select(s => $"{s.Source}: {s.Status}").ToList();
            return statuses.Count > 0 ? statuses : ["no status"];
        case "dayview":
            var dayTimeline = OpenTimeline(arguments[0]);
            // The day's bounds use the day start shift read from the host's settings snapshot, so
            // a set command can change where the day begins.
            return host.Timelines.LoadDayView(dayTimeline, Date(arguments[1]), host.Settings.GetSnapshot().GetDayStartShift()).Select(TimelineRegistry.Describe);
        case "fetch":
            var fetchTimeline = OpenTimeline(arguments[0]);
            return host.Timelines.Fetch(fetchTimeline, Date(arguments[1]), Date(arguments[2])).Select(TimelineRegistry.Describe);
        case "set":
            host.Settings.Set(arguments[0], arguments[1]);
            return [$"{arguments[0]} = {arguments[1]}"];
        default:
            return [$"unknown command: {name}"];
    }
}

static DateTime Date(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

Timeline OpenTimeline(string path)
{
    var timeline = host.Timelines.CreateFromFile(path);
    // Only an Exchange timeline that carries an access token copies its credentials into the
    // shared Office365Credentials, before it is loaded or fetched.
    if (timeline is ExchangeCalendarTimeline { AccessToken: not null } exchangeTimeline)
        host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
    return timeline;
}
