/*
 * Checks that the CustomTitle plugin turns a window title into a document through tab-separated
 * regex rules. Rules come from Local.txt in the plugin's folder under each host's DataDir and from
 * Common.txt beside the plugin assembly. The tests cover three things: moving or dropping the old
 * custom-titles.csv at start-up, matching and re-reading the rules after an edit, and the full
 * path taken from jump lists once enabled.
 */
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    private static readonly System.Reflection.Assembly Part = typeof(CustomTitlePlugin).Assembly;

    private static string LocalRules(TestHost test) => Path.Combine(test.DataDir, "Plugins.CustomTitle", "Local.txt");

    /// <summary>Edits the rules until the watcher has seen it (a watch set up just before may miss the first edit).</summary>
    private static string EditRulesAndWait(TestHost test, string rules, Func<int, string> title, string expected)
    {
        var documents = Array.Empty<string>();
        // Up to 50 tries at 100 ms each, about five seconds. The loop stops as soon as exactly the
        // expected document comes back.
        for (var i = 0; i < 50 && !documents.SequenceEqual([expected]); i++)
        {
            File.WriteAllText(LocalRules(test), rules);
            Thread.Sleep(100);
            // Each try uses a new numbered title, and the number is removed before comparing. For
            // i = 3, notes3.txt - Notepad gives group=notes3.txt document=notes3, which becomes
            // the expected group=notes.txt document=notes.
            documents = test.Documents("notepad", 12, title: title(i)).Select(d => d.Replace(i.ToString(), "")).ToArray();
        }
        return Assert.Single(documents);
    }

    [Fact]
    public void StartUpWritesTheDefaultRulesOrMovesTheOldFile()
    {
        using (var fresh = new TestHost(Part))
            Assert.Equal(Resource.DefaultText, File.ReadAllText(LocalRules(fresh)));

        const string oldRules = "notepad\t^(.*) - Notepad$";
        // The setup action puts the old file in the data folder before start-up. Its text must end
        // up in Local.txt, and the old file must be gone.
        using (var migrated = new TestHost(dir => File.WriteAllText(Path.Combine(dir, "custom-titles.csv"), oldRules), Part))
        {
            Assert.Equal(oldRules, File.ReadAllText(LocalRules(migrated)));
            Assert.False(File.Exists(Path.Combine(migrated.DataDir, "custom-titles.csv")));
        }

        using var dropped = new TestHost(dir => File.WriteAllText(Path.Combine(dir, "custom-titles.csv"), Resource.DefaultText), Part);
        Assert.False(File.Exists(Path.Combine(dropped.DataDir, "custom-titles.csv")));
        Assert.Equal(Resource.DefaultText, File.ReadAllText(LocalRules(dropped)));
    }

    [Fact]
    public void RulesGiveTheDocumentAndAreReadAgainWhenEdited()
    {
        // Common.txt sits beside the shared plugin assembly, so the finally block deletes it even
        // when an assertion fails.
        var commonRules = Path.Combine(Path.GetDirectoryName(Part.Location), "Common.txt");
        // For the title Draft memo, (\w+) captures memo. The last two columns then give group
        // Draft of memo and document drafts/memo.txt, with $1 replaced.
        File.WriteAllText(commonRules, "notepad\t^Draft (\\w+)\t^Draft (\\w+)\tDraft of $1\tdrafts/$1.txt" + Environment.NewLine);
        try
        {
            using var test = new TestHost(dir => Directory.CreateDirectory(Path.Combine(dir, "Plugins.CustomTitle")), Part);
            File.WriteAllText(LocalRules(test), "# rules" + Environment.NewLine + "notepad\t^(?:\\*)?(.*) - Notepad$" + Environment.NewLine);

            Assert.Equal(["CustomTitleRetreiver: group=report.txt document=report.txt type=File"], test.Documents("notepad", 12, title: "report.txt - Notepad"));
            Assert.Equal(["CustomTitleRetreiver: group=Draft of memo document=drafts/memo.txt type=File"], test.Documents("Notepad", 12, title: "Draft memo"));
            Assert.Empty(test.Documents("notepad", 12, title: "Untitled"));
            Assert.Empty(test.Documents("wordpad", 12, title: "report.txt - Notepad"));

            const string expected = "CustomTitleRetreiver: group=notes.txt document=notes type=File";
            Assert.Equal(expected, EditRulesAndWait(test, "notepad\t^(.*) - Notepad$\t^(.*)\\.txt - Notepad$" + Environment.NewLine, i => $"notes{i}.txt - Notepad", expected));

            // A barrier releases four threads together, and each adds 5000 handlers at once. Every
            // thread must end within ten seconds. IsBackground keeps a stuck thread from holding
            // the process open.
            var watcher = new CustomTitleFileWatcher(LocalRules(test));
            var start = new Barrier(4);
            var subscribers = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
            {
                start.SignalAndWait();
                for (var i = 0; i < 5000; i++)
                    watcher.Changed += (sender, e) => { };
            }) { IsBackground = true }).ToArray();
            Array.ForEach(subscribers, thread => thread.Start());
            Assert.All(subscribers, thread => Assert.True(thread.Join(TimeSpan.FromSeconds(10)), "a subscriber never got through"));
        }
        finally
        {
            File.Delete(commonRules);
        }
    }

    [Fact]
    public void JumpListGivesTheFullPathWhenEnabled()
    {
        using var test = new TestHost(Part);
        File.WriteAllText(LocalRules(test), "notepad\t^\\*?(.*) - Notepad$" + Environment.NewLine);
        var jumpLists = Directory.CreateDirectory(Path.Combine(test.AppData, "Microsoft", "Windows", "Recent", "AutomaticDestinations")).FullName;
        File.WriteAllLines(Path.Combine(jumpLists, "a.automaticDestinations-ms"), ["/home/me/old/report.txt"]);
        // List a is dated a day back, so b is the newer one. Both name a report.txt, and the
        // enabled lookup is expected to give b's /home/me/work/report.txt.
        File.SetLastWriteTimeUtc(Path.Combine(jumpLists, "a.automaticDestinations-ms"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllLines(Path.Combine(jumpLists, "b.automaticDestinations-ms"), ["/home/me/todo.txt", "/home/me/work/report.txt"]);

        Assert.Equal(["CustomTitleRetreiver: group=report.txt document=report.txt type=File"], test.Documents("notepad", 12, title: "report.txt - Notepad"));

        test.Host.Settings.Set(SettingNames.IsEnabled, "true");
        Assert.Equal(["CustomTitleRetreiver: group=report.txt document=/home/me/work/report.txt type=File"], test.Documents("notepad", 12, title: "*report.txt - Notepad"));
        Assert.Equal(["CustomTitleRetreiver: group=plan.txt document=plan.txt type=File"], test.Documents("notepad", 12, title: "plan.txt - Notepad"));
    }
}
