using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;

namespace Plugins.Brave
{
    public class Brave143Automation : IAutomationDocumentRetreiver
    {
        private readonly AutomationPath automationPath;
        private readonly ILogger<Brave143Automation> logger;

        public Brave143Automation(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave143Automation>();
            automationPath = new AutomationPath(new AutomationNodeRule[]
            {
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.ToolBar),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Group),
                new AutomationNodeRule(ControlType.Edit),
            }, logger);
        }

        public bool TestRules(IntPtr windowHandle)
        {
            logger.LogDebug("TestRules for Brave 143");
            return automationPath.TestPath(windowHandle);
        }

        public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
        {
            Uri uri = PluginStuff.StringToUri(automationPath.GetTextValue(windowHandle));

            if (uri != null)
            {
                return new()
                {
                    DocumentGroupName = uri.Host,
                    DocumentName = uri.ToString(),
                    DocumentType = "Web Page"
                };
            }
            return null;
        }
    }
}
