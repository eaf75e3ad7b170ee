/*
 * Buffers formatted log lines in a concurrent queue and flushes them once per second from a timer
 * callback, appending to one file per local calendar day in the log directory. A try-lock makes
 * overlapping ticks skip rather than write at once. When the day's file does not yet exist and the
 * directory does, a cleanup pass is dispatched that deletes old files in that directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace VALMEBEX.BelneLio
{
    public class RotatingFileLogProvider : LogProvider
    {
        private Timer _writeTimer;
        private AtomicMutex _writeLock;
        private ConcurrentQueue<string> _queue;

        public string LogDirectory { get; private set; }
        public int DaysToKeep { get; private set; }

        public RotatingFileLogProvider(LogLevel level, string logDirectory, int daysToKeep)
            : base()
        {
            this.Level = level;
            this.LogDirectory = logDirectory;
            this.DaysToKeep = daysToKeep;

            if (!Directory.Exists(this.LogDirectory)) Directory.CreateDirectory(this.LogDirectory);

            // Fires first after one second, then every second.
            _writeTimer = new Timer(WriteTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            _writeLock = new AtomicMutex();
            _queue = new ConcurrentQueue<string>();
        }

        public RotatingFileLogProvider(string logDirectory, int daysToKeep)
            : this(VALMEBEX.BelneLio.Log.DefaultLogLevel, logDirectory, daysToKeep)
        { }

        /// <summary>
        /// A retention of -1 turns off deletion, because Maintenance only deletes when DaysToKeep
        /// is zero or more.
        /// </summary>
        public RotatingFileLogProvider(string logDirectory)
            : this(logDirectory, -1)
        { }

        protected override void  DoLog(LogEvent logEvent)
        {
 	        var line = GenerateLogLine(logEvent);
            _queue.Enqueue(line);
        }

        private void WriteTick(object o)
        {
            // If an earlier tick still holds the lock, this tick returns at once and the queued
            // lines wait for a later tick.
            if (_writeLock.TryLock())
            {
                try
                {
                    // Uses the local date, so writing moves to a new file after local midnight.
                    string filePath = string.Format("{0}/{1}.log", LogDirectory, DateTime.Now.ToString("yyyy-MM-dd"));
                    if (!File.Exists(filePath))
                    {
                        if (!Directory.Exists(LogDirectory))
                            Directory.CreateDirectory(LogDirectory);
                        else
                            ManagedThread.Dispatch(() =>
                                Maintenance()
                            );
                    }

                    // Taking the count first bounds the drain, so lines enqueued during the loop
                    // wait for the next tick.
                    int numQueued = _queue.Count;
                    string line;
                    var lineList = new System.Collections.Generic.List<string>(numQueued);
                    for (; numQueued>0; numQueued--)
                    {
                        if (!_queue.TryDequeue(out line))
                            break;
                        lineList.Add(line);
                    }

                    if (lineList.Count>0)
                    {
                        // A failed append is swallowed and the lines already dequeued are dropped.
                        try
                        {
                            File.AppendAllLines(filePath, lineList);
                        }
                        catch
                        { }
                    }
                }
                finally
                {
                    _writeLock.Release();
                }
            }
        }

        private void Maintenance()
        {
            try
            {
                var fileNames = Directory.GetFiles(LogDirectory);
                if (DaysToKeep>=0)
                {
                    // With 7 days kept, a file whose creation time is more than seven days before
                    // now is deleted; the date in the file name is not used.
                    DateTime cutOff = DateTime.Now.AddDays(-DaysToKeep);
                    foreach (var file in fileNames.Select( f => new { Path = f, CreationDate = File.GetCreationTime(f) }).Where( f => f.CreationDate<cutOff))
                    {
                        File.Delete(file.Path);
                    }
                }
            }
            catch
            { }
        }
    }
}
