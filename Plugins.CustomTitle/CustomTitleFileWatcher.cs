/*
 * Raises Changed whenever one watched file changes or the folder holding it is renamed. Start
 * builds two FileSystemWatchers rooted two levels above the file. The first reports create,
 * change, delete and rename events for the file's name, and FileSystemWatcher_Event keeps only
 * those on the exact path. The second reports renames anywhere below, so
 * OldCustomDestinationsFolderWatcher_Event can notice the whole folder being moved. _sync
 * serialises Start, Stop and the first handler. Subscribers are called on the watchers' threads.
 */
using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        #region Fields

        /// <summary>
        /// Lock object guarding both watcher fields, so Start, Stop and the event handler never see
        /// a half-built or half-disposed watcher.
        /// </summary>
        private readonly object _sync;
        /// <summary>
        /// Begins as a no-op delegate, so Notify can invoke it without a null check. Removing
        /// subscribers never removes this delegate.
        /// </summary>
        private EventHandler _changed;

        private FileSystemWatcher _jumpListFileWatcher;
        private FileSystemWatcher _customDestinationsFolderWatcher;

        private readonly string _path;
        private readonly string _fileName;
        private readonly string _folder;
        private readonly string _jumplistFolder;

        #endregion

        #region Events

        /// <summary>
        /// Each accessor reads the current delegate and builds a new combined one. It swaps the new
        /// one in only if no other thread replaced the field meanwhile, and otherwise retries, so
        /// concurrent subscriptions are not lost.
        /// </summary>
        public event EventHandler Changed
        {
            add
            {
                EventHandler newEvent;
                EventHandler oldEvent;

                do
                {
                    oldEvent = _changed;
                    newEvent = (EventHandler)Delegate.Combine(oldEvent, value);
                }
                while (Interlocked.CompareExchange(ref _changed, newEvent, oldEvent) != oldEvent);
            }
            remove
            {
                EventHandler newEvent;
                EventHandler oldEvent;

                do
                {
                    oldEvent = _changed;
                    newEvent = (EventHandler)Delegate.Remove(oldEvent, value);
                }
                while (Interlocked.CompareExchange(ref _changed, newEvent, oldEvent) != oldEvent);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Example: for C:\A\B\f.ms, _fileName is f.ms, _folder is C:\A\B and _jumplistFolder is
        /// C:\A.
        /// </summary>
        public CustomTitleFileWatcher(string path)
        {
            _sync = new object();
            _changed = (s, e) => { };
            _path = path;
            _fileName = Path.GetFileName(path);
            _folder = Path.GetDirectoryName(path);
            _jumplistFolder = Path.GetDirectoryName(_folder);
        }

        #endregion
        #region Publikus metódusok

        /// <summary>
        /// Stop runs first, so calling Start again replaces the watchers instead of leaving old
        /// ones raising events. Construction errors, such as a missing folder, are logged rather
        /// than thrown.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                Stop();

                try
                {
                    _jumpListFileWatcher = new FileSystemWatcher(_jumplistFolder, _fileName);
                    _jumpListFileWatcher.Created += FileSystemWatcher_Event;
                    _jumpListFileWatcher.Changed += FileSystemWatcher_Event;
                    _jumpListFileWatcher.Deleted += FileSystemWatcher_Event;
                    _jumpListFileWatcher.Renamed += FileSystemWatcher_Event;
                    // Because subdirectories are included, the name filter matches that file name
                    // in any subfolder. The handler therefore compares full paths.
                    _jumpListFileWatcher.IncludeSubdirectories = true;
                    _jumpListFileWatcher.EnableRaisingEvents = true;

                    // This watcher has no filter, so it reports renames of any file or folder
                    // below the root.
                    _customDestinationsFolderWatcher = new FileSystemWatcher(_jumplistFolder);
                    _customDestinationsFolderWatcher.Renamed += OldCustomDestinationsFolderWatcher_Event;
                    _customDestinationsFolderWatcher.IncludeSubdirectories = true;
                    _customDestinationsFolderWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// Raising is disabled before the handlers are detached and the watcher is disposed. The
        /// null checks make repeated calls harmless.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                if (_jumpListFileWatcher != null)
                {
                    _jumpListFileWatcher.EnableRaisingEvents = false;
                    _jumpListFileWatcher.Renamed -= FileSystemWatcher_Event;
                    _jumpListFileWatcher.Deleted -= FileSystemWatcher_Event;
                    _jumpListFileWatcher.Changed -= FileSystemWatcher_Event;
                    _jumpListFileWatcher.Created -= FileSystemWatcher_Event;
                    _jumpListFileWatcher.Dispose();
                    _jumpListFileWatcher = null;
                }

                if (_customDestinationsFolderWatcher != null)
                {
                    _customDestinationsFolderWatcher.EnableRaisingEvents = false;
                    _customDestinationsFolderWatcher.Renamed -= OldCustomDestinationsFolderWatcher_Event;
                    _customDestinationsFolderWatcher.Dispose();
                    _customDestinationsFolderWatcher = null;
                }
            }
        }

        #endregion

        #region Segéd metódusok



        private void FileSystemWatcher_Event(object sender, FileSystemEventArgs e)
        {
            bool changed = false;
            lock (_sync)
            {
                // Stop nulls this field under the same lock, so events that arrive after Stop are
                // dropped.
                if (_jumpListFileWatcher != null)
                {
                    // The path comparison is ordinal and ignores case.
                    if (string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        changed = true;
                    }
                }
            }

            // Notified outside the lock: a subscriber may hold its own lock while it stops this watcher.
            if (changed)
            {
                Notify();
            }
        }

        /// <summary>
        /// There are three cases. The folder was renamed away and its new location holds the file.
        /// Something was renamed to the folder's path and the file is there. Or the file itself was
        /// renamed away. This handler takes no lock.
        /// </summary>
        private void OldCustomDestinationsFolderWatcher_Event(object sender, RenamedEventArgs e)
        {
            // Amikor átnevezik az egész Jumplist mappát, akkor a mégsem jó, hanem meg kell vizsgálni a mappát
            // magát és benne a külön belsőt is.

            if (string.Compare(e.OldFullPath, _folder, StringComparison.OrdinalIgnoreCase) == 0 &&
                File.Exists(Path.Combine(e.FullPath, _fileName)))
            {
                Notify();
            }
            else
            {
                if (string.Compare(e.FullPath, _folder, StringComparison.OrdinalIgnoreCase) == 0 &&
                    File.Exists(Path.Combine(e.FullPath, _fileName)))
                {
                    Notify();
                }
                else
                {
                    if (string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Notify();
                    }
                }
            }
        }

        /// <summary>
        /// Delegates are immutable, so a subscriber added while this call runs is not invoked by
        /// it.
        /// </summary>
        private void Notify()
        {
            _changed(this, EventArgs.Empty);
        }

        #endregion
    }
}
