/*
 * Watches a directory tree for created, changed, deleted or renamed files and turns each burst of
 * events into one callback. Each event whose extension is not ignored records its time. If no poll
 * task is running, the event also starts one, which waits until the tree has been quiet longer
 * than the threshold and then raises GenericSomethingHappened. Events that arrive while that task
 * runs only push the quiet period back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AoE3ImpModPatcher.Helpers
{
    internal class FileSystemMonitor : FileSystemWatcher
    {
        /// <summary>
        /// Entries are compared exactly with Path.GetExtension output, so they need the leading
        /// dot, as in ".log".
        /// </summary>
        public List<string> GenericSomethingHappenedExtensionIgnoreList = new();
        public Action<object, FileSystemEventArgs> GenericSomethingHappened;
        private DateTime _lastWatcherDateTime;
        private Task _watcherTask;

        public FileSystemMonitor(string path, TimeSpan somethingHappenedSleepTimeSpan,
            TimeSpan somethingHappenedThreshholdTimeSpan,
            string filter = "*.*") : base(path,
            filter)
        {
            IncludeSubdirectories = true;
            EnableRaisingEvents = true;

            SomethingHappenedSleepTimeSpan = somethingHappenedSleepTimeSpan;
            SomethingHappenedThreshholdTimeSpan = somethingHappenedThreshholdTimeSpan;

            Created += SomethingHappened;
            Changed += SomethingHappened;
            Deleted += SomethingHappened;
            Renamed += SomethingHappened;
        }

        private TimeSpan SomethingHappenedSleepTimeSpan { get; }
        private TimeSpan SomethingHappenedThreshholdTimeSpan { get; }

        private void SomethingHappened(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            if (GenericSomethingHappenedExtensionIgnoreList.Any(x =>
                    System.IO.Path.GetExtension(fileSystemEventArgs.FullPath) == x))
                return;

            _lastWatcherDateTime = DateTime.Now;

            if (_watcherTask?.IsCompleted == false)
                return;

            _watcherTask = Task.Run(async () =>
            {
                while (true)
                {
                    var diff = DateTime.Now - _lastWatcherDateTime;
                    // With a 100 ms sleep and a 1 s threshold, the callback fires roughly 1 to 1.1
                    // s after the last event.
                    if (diff.Ticks <= SomethingHappenedThreshholdTimeSpan.Ticks)
                    {
                        await Task.Delay(SomethingHappenedSleepTimeSpan);
                        continue;
                    }

                    break;
                }

                // Passes the sender and arguments of the event that started this task, not those
                // of the latest event.
                GenericSomethingHappened?.Invoke(sender, fileSystemEventArgs);
            });
        }
    }
}
