// Stand-in for UIAComWrapper (Windows UI Automation): only the members that the parts call. Each window's element
// tree (name, control type, value, selected, children) is read from the JSON file that UIA_TREE_FILE names, keyed
// by window handle: { "1001": { "name": "...", "controlType": "Pane", "value": "...", "selected": true, "children": [ ... ] } }
using System.Collections;
using System.Text.Json;

namespace UIAComWrapper
{
    public sealed class ControlType
    {
        public static readonly ControlType Button = new("Button");
        public static readonly ControlType Edit = new("Edit");
        public static readonly ControlType Group = new("Group");
        public static readonly ControlType Pane = new("Pane");
        public static readonly ControlType TabItem = new("TabItem");
        public static readonly ControlType ToolBar = new("ToolBar");

        private ControlType(string name)
        {
            ProgrammaticName = "ControlType." + name;
        }

        public string ProgrammaticName { get; }
    }

    /// <summary>
    /// Only two scopes exist here, with the library's values. FindAll treats every scope but
    /// Descendants as Children.
    /// </summary>
    public enum TreeScope
    {
        Children = 2,
        Descendants = 4
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new();
    }

    public sealed class AutomationProperty
    {
        internal AutomationProperty(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public static class ValuePattern
    {
        public static readonly AutomationProperty ValueProperty = new("value");
    }

    public static class SelectionItemPattern
    {
        public static readonly AutomationProperty IsSelectedProperty = new("selected");
    }

    public struct AutomationElementInformation
    {
        public string Name { get; internal set; }
        public ControlType ControlType { get; internal set; }
    }

    public sealed class AutomationElementCollection(List<AutomationElement> elements) : IEnumerable
    {
        public int Count => elements.Count;

        public AutomationElement this[int index] => elements[index];

        public IEnumerator GetEnumerator() => elements.GetEnumerator();
    }

    public sealed class AutomationElement
    {
        public const string TreeFileSetting = "UIA_TREE_FILE";

        private readonly JsonElement node;

        private AutomationElement(JsonElement node)
        {
            this.node = node;
            var controlType = Text("controlType");
            Current = new AutomationElementInformation
            {
                Name = Text("name") ?? "",
                ControlType = typeof(ControlType).GetField(controlType ?? "")?.GetValue(null) as ControlType,
            };
        }

        public AutomationElementInformation Current { get; }

        /// <summary>The element of the window, or null when the tree file has no such window.</summary>
        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            var path = Environment.GetEnvironmentVariable(TreeFileSetting);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty(hwnd.ToString(), out var window) ? new AutomationElement(window.Clone()) : null;
        }

        /// <summary>
        /// The condition is ignored, and every child, or with Descendants every element below in
        /// depth-first order, is returned. UIAComWrapper's FindAll returns only the elements that
        /// match the condition.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            Collect(scope == TreeScope.Descendants, found);
            return new AutomationElementCollection(found);
        }

        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            if (!node.TryGetProperty(property.Name, out var value))
                return property == SelectionItemPattern.IsSelectedProperty ? false : "";
            return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : value.ToString();
        }

        private void Collect(bool deep, List<AutomationElement> found)
        {
            if (!node.TryGetProperty("children", out var children))
                return;
            foreach (var child in children.EnumerateArray().Select(c => new AutomationElement(c)))
            {
                found.Add(child);
                if (deep)
                    child.Collect(true, found);
            }
        }

        private string Text(string name) => node.TryGetProperty(name, out var value) ? value.GetString() : null;
    }
}
