using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using System.Text.RegularExpressions;
using UIAComWrapper;

namespace Plugins.Brave
{
    [ApplicationStatusProvider(ApplicationStatusCacheOption = ApplicationStatusCacheOption.TimeSpan)]
    public class Brave70ApplicationStatusProvider : IApplicationStatusProvider
    {
        private readonly ILogger<Brave70ApplicationStatusProvider> logger;
        private readonly Brave70RussianClientAutomation brave70RussianClientAutomation;

        public Brave70ApplicationStatusProvider(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave70ApplicationStatusProvider>();
            brave70RussianClientAutomation = new Brave70RussianClientAutomation(loggerFactory);
        }

        private bool IsPrivate(IntPtr windowHandle)
        {
            var automationElement = AutomationElement.FromHandle(windowHandle);
            if (automationElement != null && !string.IsNullOrEmpty(automationElement.Current.Name))
            {
                try
                {
                    return IsPrivate(windowHandle, automationElement.Current.Name);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Kan URL niet bepalen");
                }
            }
            return false;
        }

        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            if (!ShouldProcess(process.ProcessName, process.ProductMajorPart))
            {
                return null;
            }

            return this.IsPrivate(windowHandle) ? ApplicationStatus.Private : ApplicationStatus.Active;
        }

        private bool IsPrivate(IntPtr windowHandle, string windowTitle)
        {
            string tabTitle = PluginStuff.GetCurrentTabTitle(windowHandle);
            if (tabTitle is null)
            {
                return false;
            }
            if (!windowTitle.StartsWith(tabTitle, StringComparison.OrdinalIgnoreCase))
            {
                return windowTitle.EndsWith(" - Brave", StringComparison.OrdinalIgnoreCase);
            }
            string titleSuffix = windowTitle.Substring(tabTitle.Length).Trim();
            if (IsProbablyRussianClient(windowHandle))
            {
                return titleSuffix.EndsWith(" - Brave", StringComparison.OrdinalIgnoreCase);
            }
            if (Regex.IsMatch(titleSuffix, "^(-|–|—)$"))
            {
                return !titleSuffix[0].IsAnyOf('-', '–');
            }
            return false;
        }

        private static bool ShouldProcess(string processName, int? versionMajorPart)
        {
            if (!StringComparer.OrdinalIgnoreCase.Equals(processName, "brave"))
            {
                return false;
            }
            if (versionMajorPart.HasValue && versionMajorPart < 70)
            {
                return false;
            }
            return true;
        }

        private bool IsProbablyRussianClient(IntPtr windowHandle)
        {
            return brave70RussianClientAutomation.TestRules(windowHandle);
        }

        public class Brave70RussianClientAutomation
        {
            private readonly AutomationPath automationPath;
            private readonly ILogger<Brave70RussianClientAutomation> logger;

            public Brave70RussianClientAutomation(ILoggerFactory loggerFactory)
            {
                logger = loggerFactory.CreateLogger<Brave70RussianClientAutomation>();

                automationPath = new(new AutomationNodeRule[]
                {
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Button, (e) => e.Current.Name == "Закрыть"),
                }, logger);
            }

            public bool TestRules(IntPtr windowHandle)
            {
                logger.LogDebug("TestRules for Brave 70");
                return automationPath.TestPath(windowHandle);
            }
        }
    }
}
