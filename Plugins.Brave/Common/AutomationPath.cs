/*
 * Finds one element in a window's UI Automation tree by following a chain of rules from the
 * window's root, one rule per tree level, and reads its value. It also turns typed text into an
 * absolute web address and reads the selected tab's title.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using UIAComWrapper;

namespace Plugins.Common
{
    public class AutomationNodeRule
    {
        private readonly ControlType controlType;
        private readonly Func<AutomationElement, bool> condition;

        public AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool> condition = null)
        {
            this.controlType = controlType;
            this.condition = condition;
        }

        public AutomationElement FindChild(AutomationElement parent)
        {
            // Searches only direct children and takes the first match in child order, so a later
            // sibling that also fits is never reached. A null condition lets the control type
            // alone decide.
            return parent.FindAll(TreeScope.Children, Condition.TrueCondition)
                .Cast<AutomationElement>()
                .FirstOrDefault(e => e.Current.ControlType == controlType && (condition == null || condition(e)));
        }
    }

    public class AutomationPath
    {
        private readonly AutomationNodeRule[] rules;
        private readonly ILogger logger;

        public AutomationPath(AutomationNodeRule[] rules, ILogger logger)
        {
            this.rules = rules;
            this.logger = logger;
        }

        public bool TestPath(IntPtr windowHandle)
        {
            return FindElement(windowHandle) != null;
        }

        public string GetTextValue(IntPtr windowHandle)
        {
            return FindElement(windowHandle)?.GetCurrentPropertyValue(ValuePattern.ValueProperty) as string;
        }

        private AutomationElement FindElement(IntPtr windowHandle)
        {
            var element = AutomationElement.FromHandle(windowHandle);
            // The loop stops at the first step that finds nothing and the method returns null. The
            // log gives that step 1-based, so step 1 means the root had no matching child.
            for (var i = 0; i < rules.Length && element != null; i++)
            {
                element = rules[i].FindChild(element);
                if (element == null)
                {
                    logger.LogDebug("Automation path breaks at step {Step}", i + 1);
                }
            }
            return element;
        }
    }

    public static class PluginStuff
    {
        public static Uri StringToUri(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            text = text.Trim();
            if (!text.Contains("://"))
            {
                text = "http://" + text;
            }
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) ? uri : null;
        }

        public static string GetCurrentTabTitle(IntPtr windowHandle)
        {
            return AutomationElement.FromHandle(windowHandle)?
                .FindAll(TreeScope.Descendants, Condition.TrueCondition)
                .Cast<AutomationElement>()
                .FirstOrDefault(e => e.Current.ControlType == ControlType.TabItem && (bool)e.GetCurrentPropertyValue(SelectionItemPattern.IsSelectedProperty))?
                .Current.Name;
        }
    }
}
