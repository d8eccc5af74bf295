using System.Text.Json;
using Plugins.Brave;
using UIAComWrapper;

namespace Tests;

public class BraveTests : IDisposable
{
    private readonly TestHost test = new(typeof(BravePluginServiceConfigurator).Assembly);

    private static object Node(string type, string name = "", object value = null, bool selected = false, params object[] children) =>
        new { controlType = type, name, value, selected, children };

    /// <summary>Elements nested along the given control types, the last one with the name and value.</summary>
    private static object Chain(string[] path, string name = "", object value = null)
    {
        // Built from the inside out. For [Pane, Group, Edit] the Edit leaf gets the name and
        // value, Group wraps it and Pane wraps Group, giving Pane > Group > Edit.
        object node = Node(path[^1], name, value);
        foreach (var type in path[..^1].Reverse())
            node = Node(type, children: [node]);
        return node;
    }

    private static object Window(string title, string[] path, object value) => Node("Pane", title, children: [Chain(path, value: value)]);

    /// <summary>
    /// Path142 and Path143 each add one Pane on top of the previous path, so the Edit sits one or
    /// two levels deeper. The tests expect each retriever to find the address only at its own
    /// depth.
    /// </summary>
    private static readonly string[] Path116 = ["Pane", "Pane", "Pane", "Pane", "ToolBar", "Pane", "Group", "Edit"];
    private static readonly string[] Path142 = ["Pane", .. Path116];
    private static readonly string[] Path143 = ["Pane", .. Path142];
    /// <summary>
    /// Path70 ends in a Button. In window 2003 it is the only difference from window 2004, yet 2003
    /// is expected to be Private and 2004 Active.
    /// </summary>
    private static readonly string[] Path70 = ["Pane", "Pane", "Pane", "Button"];

    public BraveTests()
    {
        var trees = new Dictionary<string, object>
        {
            ["1001"] = Window("Page", Path142, "example.com/page"),
            ["1002"] = Window("News", Path143, "https://news.example.org/a?x=1"),
            ["1003"] = Window("Shop", Path116, "shop.example.net"),
            ["1004"] = Window("Search", Path142, "not an address"),
            ["1005"] = Node("Pane", "Empty"),
            ["2001"] = Node("Pane", "Inbox —", children: [Node("TabItem", "Other"), Node("TabItem", "Inbox", selected: true)]),
            ["2002"] = Node("Pane", "Inbox - Brave", children: [Node("TabItem", "Inbox", selected: true)]),
            ["2003"] = Node("Pane", "Входящие — Инкогнито - Brave", children: [Node("TabItem", "Входящие", selected: true), Chain(Path70, "Закрыть")]),
            ["2004"] = Node("Pane", "Входящие — Инкогнито - Brave", children: [Node("TabItem", "Входящие", selected: true)]),
        };
        var file = Path.Combine(test.Root, "uia.json");
        File.WriteAllText(file, JsonSerializer.Serialize(trees));
        Environment.SetEnvironmentVariable(AutomationElement.TreeFileSetting, file);
    }

    public void Dispose() => test.Dispose();

    [Fact]
    public void Brave142AnswersTheAddressBar()
    {
        Assert.Equal(["Brave142UrlRetreiver: group=example.com document=http://example.com/page type=Website"], test.Documents("brave", version: 142, window: 1001));
        Assert.Empty(test.Documents("brave", version: 141, window: 1001));
        Assert.Empty(test.Documents("brave", version: 143, window: 1001));
        Assert.Empty(test.Documents("chrome", version: 142, window: 1001));
    }

    [Fact]
    public void Brave143AnswersTheAddressBarForLaterAndUnknownVersions()
    {
        string[] expected = ["Brave143UrlRetreiver: group=news.example.org document=https://news.example.org/a?x=1 type=Web Page"];
        // Version 150 and a missing version both go to Brave143UrlRetreiver, and the process name
        // matches regardless of case. A full https address keeps its scheme and query.
        Assert.Equal(expected, test.Documents("Brave", version: 150, window: 1002));
        Assert.Equal(expected, test.Documents("brave", window: 1002));
        Assert.Empty(test.Documents("brave", version: 142, window: 1002));
    }

    [Fact]
    public void Brave116LayoutAnswersThroughTheAutomationRetriever()
    {
        Assert.Equal(["Brave116Automation: group=shop.example.net document=http://shop.example.net/ type=Website"], test.Documents("brave", version: 120, window: 1003));
    }

    [Fact]
    public void NoAddressBarOrNoAddressAnswersNothing()
    {
        // An address bar holding non-address text, a window with no address bar and a handle
        // missing from the file each give no document.
        Assert.Empty(test.Documents("brave", version: 142, window: 1004));
        Assert.Empty(test.Documents("brave", version: 142, window: 1005));
        Assert.Empty(test.Documents("brave", version: 143, window: 9999));
    }

    [Fact]
    public void PrivateWindowStatus()
    {
        Assert.Equal(["Brave70ApplicationStatusProvider: Private"], test.Statuses("brave", version: 120, window: 2001));
        Assert.Equal(["Brave70ApplicationStatusProvider: Active"], test.Statuses("brave", version: 120, window: 2002));
        Assert.Equal(["Brave70ApplicationStatusProvider: Private"], test.Statuses("brave", version: 120, window: 2003));
        Assert.Equal(["Brave70ApplicationStatusProvider: Active"], test.Statuses("brave", version: 120, window: 2004));
        // A window missing from the file is still Active. Version 69 and the chrome process get no
        // status at all.
        Assert.Equal(["Brave70ApplicationStatusProvider: Active"], test.Statuses("brave", window: 9999));
        Assert.Empty(test.Statuses("brave", version: 69, window: 2001));
        Assert.Empty(test.Statuses("chrome", version: 120, window: 2001));
    }
}
