using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A log provider that logs to an internal array.
    /// </summary>
    public class LogEventLogProvider : LogProvider
    {
        /// <summary>
        /// The internal log event list.
        /// </summary>
        private List<LogEvent> _Events = new List<LogEvent>();

        /// <summary>
        /// The log events.
        /// </summary>
        /// <value>
        /// The log events.
        /// </value>
        public LogEvent[] Events
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate it while other
                // threads keep logging.
                lock (_EventsLock)
                {
                    return _Events.ToArray();
                }
            }
        }

        /// <summary>
        /// The events lock.
        /// </summary>
        private object _EventsLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="LogEventLogProvider" /> class.
        /// </summary>
        public LogEventLogProvider() : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogEventLogProvider" /> class.
        /// </summary>
        /// <param name="level">The level.</param>
        public LogEventLogProvider(LogLevel level)
        {
            Level = level;
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public LogEvent[] Clear()
        {
            LogEvent[] clonedEvents;

            lock (_EventsLock)
            {
                // Copying and swapping in a fresh list under one lock means every event ends up
                // either in the returned array or in the new list, never both and never neither.
                clonedEvents = _Events.ToArray();
                _Events = new List<LogEvent>();
            }

            return clonedEvents;
        }

        /// <summary>
        /// Does the log.
        /// </summary>
        /// <param name="logEvent">The log event.</param>
        protected override void DoLog(LogEvent logEvent)
        {
            // DoLog can run on several threads at once, and List is not thread-safe.
            lock (_EventsLock)
            {
                _Events.Add(logEvent);
            }
        }
    }
}
