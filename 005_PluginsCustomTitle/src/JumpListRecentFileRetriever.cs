/*
 * Looks up the most recently used file for a document group by reading the Windows automatic jump
 * list files in the user's Recent\AutomaticDestinations folder. Parsed jump lists are cached with
 * the write time they were loaded at, so a file is parsed again only when it changes, and stale
 * entries are evicted. For each process id it remembers which jump list last produced a match, so
 * the next lookup checks that list first and falls back to scanning all recent lists. Enabling
 * through SetIsEnabled registers the code page encodings used during parsing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JumpList;
using JumpList.Automatic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// One jump list file found on disk; AppId is its file name without extension, e.g.
        /// "abc.automaticDestinations-ms" gives "abc", and is the key the parsed list is cached
        /// under.
        /// </summary>
        internal class DestinationFile
        {
            public string FilePath { get; }
            public string AppId { get; }
            public DateTime LastWriteTime { get; }
            public DestinationFile(string filePath, string appId, DateTime lastWriteTime)
            {
                FilePath = filePath;
                AppId = appId;
                LastWriteTime = lastWriteTime;
            }
            public static DestinationFile FromPath(string filePath, DateTime lastWriteTime)
            {
                var appId = Path.GetFileNameWithoutExtension(filePath);
                return new DestinationFile(filePath, appId, lastWriteTime);
            }
        }

        /// <summary>
        /// Jump list files whose write time, or cached lists whose timestamp, falls before today's
        /// date minus this span are skipped or evicted.
        /// </summary>
        private readonly TimeSpan IgnoreOlderThan = TimeSpan.FromDays(4);
        private readonly TimeSpan CutoffDateOffset = TimeSpan.FromHours(4);
        private readonly string[] IgnoredExtensions = { ".bmp", ".exe" };

        /// <summary>
        /// Parsed jump lists with the write time they were loaded at; comparing that time with the
        /// file on disk avoids parsing unchanged files again.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _autoDestinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        /// <summary>
        /// Maps a process id to the app id of the jump list that last matched for it, so the next
        /// lookup for that process tries that list first; created with 800 and one hour.
        /// </summary>
        private readonly LruCache<int, string> _jumpListFiles = new LruCache<int, string>(800, TimeSpan.FromHours(1));
        private readonly object _configureSyncObject = new object();

        /// <summary>
        /// Read and set only under _configureSyncObject, so the encoding registration runs once
        /// even if enabling is called repeatedly or from several threads.
        /// </summary>
        private bool _wereJumpListsConfigured = false;
        public bool IsEnabled { get; private set; } = false;

        /// <summary>
        /// Turning on also configures parsing; turning off only clears the flag and leaves the
        /// caches as they are.
        /// </summary>
        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;
            if (enabled)
            {
                ConfigureJumpLists();
            }
        }

        /// <summary>
        /// Returns the newest jump list file that is the group path itself or lies directly inside
        /// it. The second value is true whenever the jump lists were searched, including when
        /// nothing matched, and false only when an exception was logged, so callers can tell "no
        /// file" apart from "lookup failed".
        /// </summary>
        public (string? filePath, bool checkedInJumpList) GetRecentFilePathDocument(string documentGroupName, int processId)
        {
            try
            {
                // A process seen before resolves to its earlier jump list; a new process, or one
                // whose list is no longer cached, gets null and triggers a scan of every recent
                // list.
                var associated = GetAssociatedAutomaticDestination(processId);
                var recent = associated != null
                    ? GetMostRecentAutomaticDestinationFile(associated, documentGroupName)
                    : GetMostRecentAutomaticDestinationFile(documentGroupName);
                if (recent.IsNull())
                {
                    return (null, true);
                }

                // Remember the matching list so the next call for this process first reads only
                // that one file.
                _jumpListFiles[processId] = recent.appId;
                return (recent.fullPath, true);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return (null, false);
            }
        }

        private (string? appId, string? fullPath, DateTimeOffset? timestamp) GetMostRecentAutomaticDestinationFile(string basedOnFullPath)
        {
            EnsureCachedJumpLists();
            return GetFirstDocumentFromAutomaticDestinations(basedOnFullPath, _autoDestinations.Values.ToArray());
        }

        private (string? appId, string? fullPath, DateTimeOffset? timestamp) GetMostRecentAutomaticDestinationFile(AutomaticDestinationWithTimestamp automaticDestination, string basedOnFullPath)
        {
            // Only this list's own source file is checked, which avoids listing the whole folder.
            EnsureCachedJumpLists(automaticDestination);
            var recentDestination = GetFirstDocumentFromAutomaticDestinations(basedOnFullPath, automaticDestination);
            if (!recentDestination.IsNull())
            {
                return recentDestination;
            }
            // Nothing matched in the associated list, so fall back to the full scan.
            return GetMostRecentAutomaticDestinationFile(basedOnFullPath);
        }

        private AutomaticDestinationWithTimestamp GetAssociatedAutomaticDestination(int processId)
        {
            var appId = _jumpListFiles.GetValueOrDefault(processId);
            return appId == null ? null : _autoDestinations.GetValueOrDefault(appId);
        }

        /// <summary>
        /// Flattens the entries of all given lists, keeps those whose path contains the group path
        /// ignoring case, sorts them newest first by LastModified and returns the first that passes
        /// IsDirectChildOf. An entry whose path makes Path.GetFileName throw becomes null and is
        /// filtered out instead of failing the whole search. With no match all three values are
        /// null.
        /// </summary>
        private (string? appId, string? fullPath, DateTimeOffset? timestamp) GetFirstDocumentFromAutomaticDestinations(string basedOnFullPath, params AutomaticDestinationWithTimestamp[] automaticDestinations)
        {
            var matches = automaticDestinations
                .SelectMany(p => p.AutomaticDestination.DestListEntries.Select(dest => new { dest, p.AutomaticDestination.AppId.AppId }))
                .Where(x => x.dest.Path.Contains(basedOnFullPath, StringComparison.OrdinalIgnoreCase))
                .Select(x =>
                {
                    try
                    {
                        return new { FullPath = x.dest.Path, FileName = Path.GetFileName(x.dest.Path), x.dest.LastModified, x.AppId };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(x => x != null);

            var mostRecentFile = matches
                .OrderByDescending(x => x.LastModified)
                .ToArray()
                .FirstOrDefault(model => IsDirectChildOf(model.FileName, basedOnFullPath));

            var fullPath = mostRecentFile?.FullPath;
            var appId = mostRecentFile?.AppId;
            DateTimeOffset? timestamp = mostRecentFile == null ? null : mostRecentFile.LastModified;
            return (appId, fullPath, timestamp);
        }

        /// <summary>
        /// True when fileName equals basedOnFullPath or lies one level below it, ignoring case.
        /// With base "C:\Docs": "C:\Docs\a.txt" leaves "\a.txt" with one backslash, true;
        /// "C:\Docs\sub\a.txt" leaves "\sub\a.txt" with two, false; "C:\Docs2\a.txt" leaves
        /// "2\a.txt", false; "C:\Docs" leaves "", true.
        /// </summary>
        internal static bool IsDirectChildOf(string fileName, string basedOnFullPath)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            if (!fileName.StartsWith(basedOnFullPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var relative = fileName.Substring(basedOnFullPath.Length);
            if (relative.StartsWith(@"\"))
            {
                // The first and last backslash coincide only when the remainder holds exactly one,
                // so there is no further subfolder.
                if (relative.LastIndexOf('\\') != relative.IndexOf('\\'))
                {
                    return false;
                }
            }
            else
            {
                if (relative != string.Empty)
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsExpired(AutomaticDestinationWithTimestamp jumplist)
        {
            return jumplist.Timestamp < Clock.System.DateTimeToday().Subtract(IgnoreOlderThan);
        }
        
        /// <summary>
        /// Without an argument every recent jump list in the folder is checked; with one, only that
        /// list's source file. A file is parsed again only if its write time is later than the
        /// cached timestamp, and afterwards expired entries are removed from the cache.
        /// </summary>
        private void EnsureCachedJumpLists(AutomaticDestinationWithTimestamp automaticDestination = null)
        {
            // Path-date pairs which need updating
            var recent = GetRecentJumpListFiles(path: automaticDestination?.AutomaticDestination.SourceFile);
            foreach (var recentAutomaticJumpListFile in recent)
            {
                var automaticDestinationWithTimestamp = _autoDestinations.GetValueOrDefault(recentAutomaticJumpListFile.AppId);
                if (automaticDestinationWithTimestamp != null && recentAutomaticJumpListFile.LastWriteTime <= automaticDestinationWithTimestamp.Timestamp)
                {
                    // This already has matching-or-later timestamp
                    continue;
                }

                var automaticDestinationFile = JumpList.JumpList.LoadAutoJumplist(recentAutomaticJumpListFile.FilePath);
                _autoDestinations[recentAutomaticJumpListFile.AppId] = new AutomaticDestinationWithTimestamp(automaticDestinationFile, recentAutomaticJumpListFile.LastWriteTime);
            }

            // Stop caching expired jump lists
            var expired = _autoDestinations.Values
                .Where(IsExpired)
                .Select(x => x.AutomaticDestination.AppId.AppId)
                .ToArray();

            foreach (var expiredKey in expired)
            {
                _autoDestinations.Remove(expiredKey);
            }
        }

        private void ConfigureJumpLists()
        {
            lock (_configureSyncObject)
            {
                if (_wereJumpListsConfigured)
                {
                    // We've already done this
                    return;
                }

                // Needed for Win1252 encoding when parsing
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                _wereJumpListsConfigured = true;
            }
        }

        /// <summary>
        /// With a path it returns that single file with its current write time and applies no age
        /// filter; otherwise it lists every *.automaticDestinations-ms file in the roaming
        /// Recent\AutomaticDestinations folder and keeps those written after today minus
        /// IgnoreOlderThan.
        /// </summary>
        private DestinationFile[] GetRecentJumpListFiles(string path)
        {
            if (path != null)
            {
                var fileInfo = new FileInfo(path);
                return new[] { DestinationFile.FromPath(path, fileInfo.LastWriteTime) };
            }

            var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations"));
            var filesWithModifiedDate = dir.GetFiles("*.automaticDestinations-ms")
                .Select(x => DestinationFile.FromPath(x.FullName, x.LastWriteTime));

            var filtered = filesWithModifiedDate.Where(x => x.LastWriteTime > Clock.System.DateTimeToday().Subtract(IgnoreOlderThan) && !IgnoredExtensions.Contains(x.AppId));
            return filtered.ToArray();
        }
    }

    internal static class AutomaticDestinationFileExtensions
    {
        /// <summary>
        /// A lookup result counts as empty when it has no full path, whatever the other two fields
        /// hold.
        /// </summary>
        public static bool IsNull(this (string? appId, string? fullPath, DateTimeOffset? timestamp) file)
        {
            return file.fullPath == null;
        }
    }
}
