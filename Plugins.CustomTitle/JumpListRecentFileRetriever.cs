/*
 * Looks up a window's document title among the files named in Windows' automatic jump lists,
 * newest list first, and tells the caller when to stop asking. GetJumpLists rescans the jump-list
 * folder on every call but reuses a parsed list whose file time is unchanged.
 * GetRecentFilePathDocument matches file names in those lists and counts misses per process and
 * title. One lock guards both the cache and the counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds the full path of a window's document in the jump lists of recently used files.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private const int MaxRetries = 3;

        private readonly object lockObject = new object();
        private Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        /// <summary>
        /// Misses per "processId|title" key. The entry is removed when that document is found, so a
        /// later miss starts again from one.
        /// </summary>
        private readonly Dictionary<string, int> retries = new Dictionary<string, int>();

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Gives the full path of the most recent file whose name matches the document title, and whether the caller
        /// may stop asking again for this document (found, or not found too many times).
        /// </summary>
        public (string, bool) GetRecentFilePathDocument(string documentTitle, int processId)
        {
            lock (lockObject)
            {
                string path = GetJumpLists()
                    .OrderByDescending(o => o.Timestamp)
                    .SelectMany(o => o.AutomaticDestination.Paths)
                    .FirstOrDefault(o => IsMatch(o, documentTitle));

                string retryKey = processId + "|" + documentTitle;
                if (path != null)
                {
                    retries.Remove(retryKey);
                    return (path, true);
                }

                // Misses one and two return false. The third, and every later miss, returns true
                // until a find resets the key.
                int retryCount = retries.GetValueOrDefault(retryKey) + 1;
                retries[retryKey] = retryCount;
                return (null, retryCount >= MaxRetries);
            }
        }

        private static bool IsMatch(string path, string documentTitle)
        {
            // Matches with or without the extension, ignoring case: "Report.docx" fits both
            // "report.docx" and "report".
            return string.Equals(Path.GetFileName(path), documentTitle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(path), documentTitle, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<AutomaticDestinationWithTimestamp> GetJumpLists()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            var current = new Dictionary<string, AutomaticDestinationWithTimestamp>();
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.automaticDestinations-ms"))
                {
                    try
                    {
                        DateTime timestamp = File.GetLastWriteTimeUtc(file);
                        // A file that fails to read is logged and left out. A file gone from the
                        // folder also drops out, because this scan's entries replace the whole
                        // cache.
                        current[file] = jumpLists.TryGetValue(file, out var known) && known.Timestamp == timestamp
                            ? known
                            : new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }
            }

            jumpLists = current;
            return current.Values;
        }
    }
}
