/*
 * Static registry of diagnostics timers, with a periodic dump of their stats to the log. Timers
 * are enabled only when OutputInterval, in seconds, is positive and the logger accepts
 * OutputLogLevel. Setting OutputInterval replaces or stops the background ManagedTimer. Each tick
 * copies the list under the lock, then logs GetStats for every timer that has data. The list lock
 * also guards creation and removal.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Diagnostics
{
    public static class Timers
    {
        private static readonly ILog _log = Log.GetLogger(typeof(Timers));

        private static ManagedTimer _outputTimer;
        private static int _outputInterval;
        private static List<Timer> _timers;

        static Timers()
        {
            _timers = new List<Timer>();
            OutputLogLevel = LogLevel.Debug;
            // The interval starts at 0, so timing stays disabled until a positive interval is set.
            OutputInterval = 0;
        }

        public static bool Enabled
        {
            get
            {
                return OutputInterval > 0 && _log.IsLogEnabled(OutputLogLevel);
            }
        }

        public static LogLevel OutputLogLevel { get; set; }

        public static int OutputInterval
        {
            get
            {
                return _outputInterval;
            }
            set
            {
                // Setting the current value again does nothing; any other value stops the existing
                // timer first, so at most one output timer runs.
                if (_outputInterval != value)
                {
                    if (value > 0)
                    {
                        if (_outputTimer != null)
                        {
                            _outputTimer.Stop();
                            _outputTimer = null;
                        }
                        // The interval is in seconds: 5 gives a 5000 ms ManagedTimer.
                        _outputTimer = new ManagedTimer(value * 1000, LogTick);
                        _outputTimer.Start();
                    }
                    else
                    {
                        if (_outputTimer != null)
                        {
                            _outputTimer.Stop();
                            _outputTimer = null;
                        }
                    }
                    _outputInterval = value;
                }
            }
        }

        /// <summary>
        /// Each call creates and registers a new timer, even for a tag already in use.
        /// </summary>
        public static DurationTimer GetDurationTimer(string tag)
        {
            lock (_timers)
            {
                var durationTimer = new DurationTimer(tag);
                _timers.Add(durationTimer);
                return durationTimer;
            }
        }

        public static DurationTimer GetDurationTimer(Type type)
        {
            // The type overload uses the type's full name as the tag.
            return GetDurationTimer(type.FullName);
        }

        public static RateTimer GetRateTimer(string tag)
        {
            lock (_timers)
            {
                var rateTimer = new RateTimer(tag);
                _timers.Add(rateTimer);
                return rateTimer;
            }
        }

        public static RateTimer GetRateTimer(Type type)
        {
            return GetRateTimer(type.FullName);
        }

        internal static void RemoveTimer(Timer timer)
        {
            lock (_timers)
            {
                _timers.Remove(timer);
            }
        }

        private static void LogTick()
        {
            if (Enabled)
            {
                Timer[] timers;
                lock (_timers)
                {
                    // Copies the list so stats are gathered outside the lock, and so timers
                    // destroyed meanwhile do not disturb the loop.
                    timers = _timers.ToArray();
                }
                foreach (var timer in timers)
                {
                    if (timer.HasData)
                    {
                        // A level not listed here produces no output.
                        switch (OutputLogLevel)
                        {
                            case LogLevel.Verbose:
                                _log.Verbose(timer.GetStats());
                                break;
                            case LogLevel.Debug:
                                _log.Debug(timer.GetStats());
                                break;
                            case LogLevel.Info:
                                _log.Info(timer.GetStats());
                                break;
                            case LogLevel.Warn:
                                _log.Warn(timer.GetStats());
                                break;
                            case LogLevel.Error:
                                _log.Error(timer.GetStats());
                                break;
                            case LogLevel.Fatal:
                                _log.Fatal(timer.GetStats());
                                break;
                        }
                    }
                }
            }
        }
    }
}
