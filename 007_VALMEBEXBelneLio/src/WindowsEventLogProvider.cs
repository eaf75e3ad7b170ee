using System;
using System.Diagnostics;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Writes log lines to the Windows event log under Source.
    /// </summary>
    public class WindowsEventLogProvider : LogProvider
    {
        public String Source { get; set; }

        // By default, this class uses "BelneLio" as the Source.
        private static String DefaultSource
        {
            get
            {
                return "BelneLio";
            }
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public WindowsEventLogProvider() : this (VALMEBEX.BelneLio.Log.DefaultLogLevel)
        {

        }

        /// <summary>
        /// Creates a new instance using the target log level.
        /// </summary>
        /// <param name="level">The level.</param>
        public WindowsEventLogProvider(LogLevel level) : this (level, DefaultSource)
        {

        }

        /// <summary>
        /// Creates a new instance using the target log level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="source">The source</param>
        public WindowsEventLogProvider(LogLevel level, String source)
        {
            Level = level;
            Source = source;
        }

        protected override void DoLog(LogEvent logEvent)
        {
            String logLine = GenerateLogLine(logEvent);
            EventLogEntryType entryType = EventLogEntryType.Information;

            // The event log has only three entry types: Verbose, Debug and Info become
            // Information, and Fatal becomes Error. Any level not listed stays Information.
            switch(logEvent.Level)
            {
                case LogLevel.Verbose:
                case LogLevel.Debug:
                case LogLevel.Info:
                    entryType = EventLogEntryType.Information;
                    break;
                case LogLevel.Warn:
                    entryType = EventLogEntryType.Warning;
                    break;
                case LogLevel.Error:
                case LogLevel.Fatal:
                    entryType = EventLogEntryType.Error;
                    break;
            }
            // A Source set to null after construction still writes under "BelneLio".
            EventLog.WriteEntry(Source ?? DefaultSource, logLine, entryType);
        }
    }
}
