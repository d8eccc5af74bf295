using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Keeps the document last found for an application's window while the window (process and title) stays the same.
    /// </summary>
    public class RecentFileCache
    {
        private string processName;
        private string windowTitle;
        private DocumentInfo document;
        private bool jumpListFileRetryExceeded;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (application.ProcessName != processName || application.WindowTitle != windowTitle)
            {
                processName = application.ProcessName;
                windowTitle = application.WindowTitle;
                document = null;
                jumpListFileRetryExceeded = false;
            }

            return document;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            processName = application.ProcessName;
            windowTitle = application.WindowTitle;
            document = documentInfo;
        }

        /// <summary>
        /// Records whether the jump-list lookup for this window gave up, and tells whether it had already.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool isExceeded)
        {
            bool wasExceeded = jumpListFileRetryExceeded;
            jumpListFileRetryExceeded = isExceeded;
            return wasExceeded;
        }
    }
}
