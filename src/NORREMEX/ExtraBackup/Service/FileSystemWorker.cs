/*
 * Watches the sources of every task whose CheckFileSystemWatcher is on and passes each change on
 * through FileSystemChange. Start rebuilds the whole watcher set under a lock. It disposes the old
 * watchers, asks TaskService for the watched tasks and creates one watcher per source path that
 * exists. Changed, Created, Deleted and Renamed all go to Watcher_Changed, which forwards the
 * original sender and arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NORREMEX.ExtraBackup.Common;

namespace NORREMEX.ExtraBackup.Service
{
    /// <summary>
    /// Sleduje zdroje úloh se zapnutým CheckFileSystemWatcher a předává každou změnu dál.
    /// </summary>
    public static class FileSystemWorker
    {
        /// <summary>
        /// These are the live watchers, and the list is also the lock, so overlapping Start calls
        /// cannot interleave disposal with creation.
        /// </summary>
        private static readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        /// <summary>Změna ve zdrojích; argumenty jsou FileSystemEventArgs.</summary>
        public static event EventHandler FileSystemChange;

        /// <summary>Načte úlohy a sleduje jejich zdroje; opakované volání sledování obnoví.</summary>
        public static void Start()
        {
            lock (watchers)
            {
                watchers.ForEach(w => w.Dispose());
                watchers.Clear();

                foreach (Task task in TaskService.GetFileSystemWatcherTasks())
                {
                    foreach (string source in task.GetSourcePaths())
                    {
                        FileSystemWatcher watcher;
                        // A directory is watched with its subfolders. A single file is watched
                        // through its parent folder with its name as filter. A missing path gets
                        // no watcher until Start runs again.
                        if (Directory.Exists(source))
                            watcher = new FileSystemWatcher(source) { IncludeSubdirectories = true };
                        else if (File.Exists(source))
                            watcher = new FileSystemWatcher(Path.GetDirectoryName(source), Path.GetFileName(source));
                        else
                            continue;

                        watcher.Changed += Watcher_Changed;
                        watcher.Created += Watcher_Changed;
                        watcher.Deleted += Watcher_Changed;
                        watcher.Renamed += Watcher_Changed;
                        watcher.EnableRaisingEvents = true;
                        watchers.Add(watcher);
                    }
                }
            }
        }

        private static void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            FileSystemChange?.Invoke(sender, e);
        }
    }
}
