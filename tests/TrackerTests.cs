/*
 * Exercises three document trackers through the host: a recent-files reader for Revu, an MS
 * Project retriever, and a socket server that clients send JSON messages to. The Revu tests write
 * a binary recent-files list under the application-data folder and query it by process, major
 * version and window title. The socket test connects a WebSocket client to a port set before the
 * host starts, then polls the host until each message shows up.
 */
using System.Text;
using Plugins.BluebeamRevu;
using Plugins.MsProject;
using Plugins.Socket;
using WebSocketSharp;

namespace Tests;

public class TrackerTests
{
    /// <summary>
    /// Writes the binary list the Revu retriever reads: a header with the entry count, then for
    /// each entry the folder, the file name and the opened time as ticks. These sit between fields
    /// that are the same for every entry, and strings are length-prefixed UTF-8 as BinaryWriter
    /// writes them.
    /// </summary>
    private static void WriteRecentFiles(string appData, int version, params (string Folder, string Name, DateTime Opened)[] documents)
    {
        // The version becomes a folder, so a list written for 20 is not found by a query for 21.
        var path = Path.Combine(appData, $"Bluebeam Software/Revu/{version}", "RecentFiles.v2.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        writer.Write(1u);
        writer.Write(0L);
        writer.Write((uint)documents.Length);
        foreach (var (folder, name, opened) in documents)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(folder);
            writer.Write(name);
            writer.Write(opened.Ticks);
            writer.Write(1024);
            writer.Write("PDF");
            writer.Write(" 1 ");
        }
    }

    [Fact]
    public void PluginsListsTheTrackerParts()
    {
        using var test = new TestHost(typeof(BluebeamRevuRetriever).Assembly, typeof(MsProjectRetriever).Assembly, typeof(SocketDocumentRetreiver).Assembly);
        Assert.Equal(
            ["document retriever: Plugins.BluebeamRevu.BluebeamRevuRetriever", "document retriever: Plugins.MsProject.MsProjectRetriever",
             "document retriever: Plugins.Socket.SocketDocumentRetreiver", "status provider: Plugins.Socket.SocketStatusProvider"],
            test.Host.DescribePlugins());
    }

    [Fact]
    public void RevuAnswersTheRecentDocumentOfItsTitle()
    {
        using var test = new TestHost(typeof(BluebeamRevuRetriever).Assembly);
        WriteRecentFiles(test.AppData, 20, ("/plans/old", "Plan A.pdf", new DateTime(2026, 1, 1)), ("/plans", "Plan A.pdf", new DateTime(2026, 2, 1)), ("/plans", "Plan B.pdf", new DateTime(2026, 1, 1)));

        // Two entries share the name Plan A.pdf; the one opened later wins, giving /plans rather
        // than /plans/old. The title's text before the dash names the file without .pdf, and the
        // batch tool's leading "* " is skipped.
        Assert.Equal(["BluebeamRevuRetriever: group=Plan A.pdf document=/plans/Plan A.pdf type=Bluebeam Revu document"], test.Documents("Revu", version: 20, title: "Plan A - Revu"));
        Assert.Equal(["BluebeamRevuRetriever: group=Plan B.pdf document=/plans/Plan B.pdf type=Bluebeam Revu document"], test.Documents("BatchTool", version: 20, title: "* Plan B - Bluebeam Batch"));
        // A different title suffix, a name not in the list, another version or no version all
        // answer nothing.
        Assert.Empty(test.Documents("Revu", version: 20, title: "Plan A - Viewer"));
        Assert.Empty(test.Documents("Revu", version: 20, title: "Plan C - Revu"));
        Assert.Empty(test.Documents("Revu", version: 21, title: "Plan A - Revu"));
        Assert.Empty(test.Documents("Revu", title: "Plan A - Revu"));
    }

    [Fact]
    public void RevuReadsTheListAgainOnlyWhenItChanged()
    {
        using var test = new TestHost(typeof(BluebeamRevuRetriever).Assembly);
        var file = Path.Combine(test.AppData, "Bluebeam Software/Revu/20/RecentFiles.v2.bin");
        WriteRecentFiles(test.AppData, 20, ("/plans", "Plan A.pdf", DateTime.Now));
        var written = File.GetLastWriteTimeUtc(file);
        Assert.Single(test.Documents("Revu", version: 20, title: "Plan A - Revu"));

        WriteRecentFiles(test.AppData, 20, ("/plans", "Plan B.pdf", DateTime.Now));
        // New content under the old write time is not read, so Plan A is still answered. The list
        // is reread only once the write time changes.
        File.SetLastWriteTimeUtc(file, written);
        Assert.Single(test.Documents("Revu", version: 20, title: "Plan A - Revu"));

        File.SetLastWriteTimeUtc(file, written.AddMinutes(1));
        Assert.Empty(test.Documents("Revu", version: 20, title: "Plan A - Revu"));
        Assert.Single(test.Documents("Revu", version: 20, title: "Plan B - Revu"));
    }

    [Fact]
    public void MsProjectAnswersNothingWithoutMsProject()
    {
        using var test = new TestHost(typeof(MsProjectRetriever).Assembly);
        Assert.Empty(test.Documents("WINPROJ", window: 7));
    }

    [Fact]
    public void SocketAnswersTheBrowsersMessages()
    {
        // The port must be set before the host starts its server.
        Environment.SetEnvironmentVariable(DocumentSocketServer.PortSetting, "18246");
        using var test = new TestHost(typeof(SocketDocumentRetreiver).Assembly);
        using var client = new WebSocket("ws://127.0.0.1:18246/");
        client.Connect();
        Thread.Sleep(500); // the server opens its side just after the handshake; a message sent before that is dropped

        // Sends one message, then polls up to 50 times at 100 ms, about five seconds, stopping as
        // soon as the process has a document.
        string[] Send(string json, string process, int? pid)
        {
            client.Send(json);
            for (var i = 0; i < 50 && test.Documents(process, pid).Length == 0; i++)
                Thread.Sleep(100);
            return test.Documents(process, pid);
        }

        Assert.Equal(["SocketDocumentRetreiver: group=example.com document=https://example.com/a?b=1 type=Url title=A"],
            Send("""{"ProcessId": 41, "Title": "A", "Url": "https://example.com/a?b=1", "IsPrivate": true}""", "firefox.exe", 41));
        // IsPrivate true answers Private for that process id only, so process 42 gets neither a
        // document nor a status.
        Assert.Equal(["SocketStatusProvider: Private"], test.Statuses("firefox.exe", 41));
        Assert.Empty(test.Documents("firefox.exe", 42));
        Assert.Empty(test.Statuses("firefox.exe", 42));

        // A message with a name but no id answers a firefox.exe query without an id. A path's
        // group is its folder, and IsPrivate false answers Vacant.
        Assert.Equal(["SocketDocumentRetreiver: group=/docs document=/docs/report.pdf type=Path"],
            Send("""{"ProcessName": "Firefox", "DocumentType": "Path", "Document": "/docs/report.pdf", "IsPrivate": false}""", "firefox.exe", null));
        Assert.Equal(["SocketStatusProvider: Vacant"], test.Statuses("firefox.exe"));

        // For other document types the group is the document itself.
        Assert.Equal(["SocketDocumentRetreiver: group=Ticket 7 document=Ticket 7 type=Issue"],
            Send("""{"ProcessId": 43, "DocumentType": "Issue", "Document": "Ticket 7"}""", "chrome", 43));
    }
}
