using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using System;

namespace Plugins.Brave
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ProcessAndWindowHandle, CallOrder = 3)]
    public class Brave143UrlRetreiver : IDocumentRetreiver
    {
        private readonly ILogger<Brave143UrlRetreiver> logger;
        private readonly Brave143Automation brave143Automation;

        public Brave143UrlRetreiver(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave143UrlRetreiver>();
            brave143Automation = new Brave143Automation(loggerFactory);
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (CheckProcessConditions(application.ProcessName, application.ProductMajorPart))
            {
                try
                {
                    return brave143Automation.GetDocumentFromProcess(application.WindowHandle);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Kan geen URL krijgen");
                }
            }
            return null;
        }

        private static bool CheckProcessConditions(string processName, int? versionMajorPart)
        {
            if (!StringComparer.OrdinalIgnoreCase.Equals(processName, "brave"))
            {
                return false;
            }
            if (versionMajorPart.HasValue && versionMajorPart < 143)
            {
                return false;
            }

            return true;
        }
    }
}
