/*
 * Gives each test its own temporary root holding a data folder and an application-data folder. It
 * starts the plugin host over the data folder with the chosen assemblies and removes everything on
 * disposal. The helpers turn the host's document and status answers into "source: value" strings
 * for comparison.
 */
using System.Reflection;
using HostStandIn;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A host with the given parts over a fresh data folder and application-data folder.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(params Assembly[] parts)
        : this(_ => { }, parts)
    {
    }

    /// <summary>A host started after <paramref name="prepare"/> has laid files in the data folder.</summary>
    public TestHost(Action<string> prepare, params Assembly[] parts)
    {
        Root = Directory.CreateTempSubdirectory("plugins-test").FullName;
        // XDG_CONFIG_HOME is process-wide, like the other settings the tests change, hence the
        // collection attribute that turns off parallel runs. Parts that look up the
        // application-data folder then find files laid under AppData.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Directory.CreateDirectory(AppData);
        // Runs after the data folder exists but before the host is built, so laid files are there
        // when the parts load.
        prepare(Directory.CreateDirectory(DataDir).FullName);
        Host = new PluginHost(DataDir, parts);
    }

    public string DataDir => Path.Combine(Root, "data");

    public string Root { get; }
    public string AppData => Path.Combine(Root, "appdata");
    public PluginHost Host { get; }

    public string[] Documents(string process, int? pid = null, int? version = null, string title = null, int window = 0) =>
        Host.GetDocuments(new ApplicationInfo { ProcessName = process, ProcessId = pid, ProductMajorPart = version, WindowTitle = title, WindowHandle = window })
            .Select(d => $"{d.Source}: {d.Document}").ToArray();

    public string[] Statuses(string process, int? pid = null, int? version = null, int window = 0) =>
        Host.GetStatuses(new ActiveProcess { ProcessName = process, ProcessId = pid, ProductMajorPart = version }, window)
            .Select(s => $"{s.Source}: {s.Status}").ToArray();

    public void Dispose()
    {
        Host.Dispose();
        // The host is disposed first so it no longer uses the folder when the folder is deleted
        // recursively.
        Directory.Delete(Root, true);
    }
}
