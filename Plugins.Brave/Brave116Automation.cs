using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;

namespace Plugins.Brave
{
    public class Brave116Automation : IAutomationDocumentRetreiver
    {
        private readonly AutomationPath automationPath;
        private readonly ILogger<Brave116Automation> logger;

        public Brave116Automation(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave116Automation>();
            automationPath = new AutomationPath(new AutomationNodeRule[]
            {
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
            logger.LogDebug("TestRules for Brave 116 Seems to be compatible with Brave 125 as well");
            return automationPath.TestPath(windowHandle);
        }

        public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
        {
            var url = PluginStuff.StringToUri(automationPath.GetTextValue(windowHandle));

            if (url is not null)
            {
                return new()
                {
                    DocumentGroupName = url.Host,
                    DocumentName = url.ToString(),
                    DocumentType = "Website"
                };
            }
            return null;
        }
    }
}
