/*
 * Raises one Changed event whenever a single file path may have changed, using two
 * FileSystemWatcher instances. One watches the file's own directory, filtered to its name, for
 * creates, deletes, edits and renames. The other watches the directory above it for renames only,
 * so renaming the parent directory is still noticed. Start and Stop build and tear down both
 * watchers under one shared lock, and subscribers learn only that they should re-read the file.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object @lock = new object();

        public event EventHandler Changed = delegate { };

        private FileSystemWatcher? mainWatcher;
        private FileSystemWatcher? superParentWatcher;
        private string watchedPath;
        private string watchedFileName;
        private string watchedParentDir;
        private string watchedParentParentDir;

        /// <summary>
        /// The path is split once, e.g. C:\a\b\t.txt gives name t.txt, parent C:\a\b and
        /// grandparent C:\a.
        /// </summary>
        public CustomTitleFileWatcher(string path)
        {
            watchedPath = path;
            watchedFileName = Path.GetFileName(path);
            watchedParentDir = Path.GetDirectoryName(path);
            watchedParentParentDir = Path.GetDirectoryName(watchedParentDir);
        }

        public void Start()
        {
            lock (@lock)
            {
                // Any previous watchers are disposed first; C# locks are reentrant, so Stop can
                // take the lock again here.
                Stop();

                try
                {
                    mainWatcher = new FileSystemWatcher(watchedParentDir, watchedFileName);
                    mainWatcher.Created += WatchedPathChanged;
                    mainWatcher.Deleted += WatchedPathChanged;
                    mainWatcher.Changed += WatchedPathChanged;
                    mainWatcher.Renamed += WatchedPathChanged;
                    mainWatcher.IncludeSubdirectories = false;
                    mainWatcher.EnableRaisingEvents = true;

                    superParentWatcher = new FileSystemWatcher(watchedParentParentDir);
                    superParentWatcher.Renamed += SuperParentChanged;
                    superParentWatcher.IncludeSubdirectories = false;
                    superParentWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    // Failures, such as a missing directory, are only logged; a watcher created
                    // before the failure stays active.
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (@lock)
            {
                if (mainWatcher is not null)
                {
                    mainWatcher.EnableRaisingEvents = false;
                    mainWatcher.Created -= WatchedPathChanged;
                    mainWatcher.Deleted -= WatchedPathChanged;
                    mainWatcher.Changed -= WatchedPathChanged;
                    mainWatcher.Renamed -= WatchedPathChanged;
                    mainWatcher.Dispose();
                    mainWatcher = null;
                }

                if (superParentWatcher is not null)
                {
                    superParentWatcher.EnableRaisingEvents = false;
                    superParentWatcher.Renamed -= SuperParentChanged;
                    superParentWatcher.Dispose();
                    superParentWatcher = null;
                }              
            }
        }

        private void WatchedPathChanged(
            object sender,
            FileSystemEventArgs eventArgs)
        {
            lock (@lock)
            {
                // Events already queued when Stop ran are dropped, because Stop clears this field
                // under the same lock.
                if (mainWatcher is null)
                {
                    return;
                }

                // Only an exact, case-insensitive match with the full watched path counts;
                // subscribers run while the lock is held.
                if (string.Compare(
                        eventArgs.FullPath,
                        watchedPath,
                        StringComparison.OrdinalIgnoreCase) == 0)
                {
                    RaiseChanged(this, EventArgs.Empty);
                }
            }
        }

        private void SuperParentChanged(
            object sender,
            RenamedEventArgs eventArgs)
        {
            // To handle watched parent directory renamed
            if (string.Compare(
                    eventArgs.OldFullPath,
                    watchedParentDir,
                    StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(eventArgs.FullPath, watchedFileName)))
            {
                // The parent was renamed away, e.g. C:\a\b to C:\a\old, and the file still exists
                // under it.
                RaiseChanged(this, EventArgs.Empty);
            }
            else if (string.Compare(
                         eventArgs.FullPath,
                         watchedParentDir,
                         StringComparison.OrdinalIgnoreCase) == 0
                     && File.Exists(Path.Combine(eventArgs.FullPath, watchedFileName)))
            {
                // Another directory took the parent's name and contains a file with the watched
                // name, so the path may now hold new content.
                RaiseChanged(this, EventArgs.Empty);
            }
            else if (string.Compare(
                         eventArgs.OldFullPath,
                         watchedPath,
                         StringComparison.OrdinalIgnoreCase) == 0)
            {
                RaiseChanged(this, EventArgs.Empty);
            }
        }

        private void RaiseChanged(
            object sender,
            EventArgs eventArgs)
        {
            // Both arguments are ignored; no null check is needed because Changed starts out
            // holding an empty delegate.
            Changed(this, EventArgs.Empty);
        }
    }
}
