using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using System;

namespace Plugins.Brave
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ProcessAndWindowHandle, CallOrder = 3)]
    public class Brave142UrlRetreiver : IDocumentRetreiver
    {
        private readonly ILogger<Brave142UrlRetreiver> logger;
        private readonly Brave142Automation brave142Automation;

        public Brave142UrlRetreiver(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave142UrlRetreiver>();
            brave142Automation = new Brave142Automation(loggerFactory);
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (CheckProcessConditions(application.ProcessName, application.ProductMajorPart))
            {
                try
                {
                    return brave142Automation.GetDocumentFromProcess(application.WindowHandle);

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
            if (!versionMajorPart.HasValue)
            {
                return false;
            }

            if (versionMajorPart.Value < 142)
            {
                return false;
            }

            return versionMajorPart.Value < 143;
        }
    }
}
