/*
 * Writes log events handed down from the LogProvider base to the Android system log. It picks the
 * Android method from the event's level and tags each entry with the event's tag.
 */
using Android.Util;
using VALMEBEX.BelneLio;
using System;

namespace VALMEBEX.BelneLio
{
    public class AndroidLogProvider : LogProvider
    {
        public AndroidLogProvider() : base()
        {
        }

        /// <summary>
        /// Sets Level after the base constructor has run, so it replaces any level the base assigns
        /// by default.
        /// </summary>
        public AndroidLogProvider(LogLevel level) : base()
        {
            Level = level;
        }

        /// <summary>
        /// Writes to the console rather than through DoLog, so no level mapping or tag is applied.
        /// </summary>
        public void WriteLine(string text)
        {
            System.Console.WriteLine(text);
        }

		protected override void DoLog(LogEvent logEvent) {
			// With an exception, only its Message is appended after one space, so "Connect failed"
			// with "Timeout" logs "Connect failed Timeout"; the stack trace is dropped.
			if (logEvent.Exception != null) {
				if (logEvent.Level == LogLevel.Debug) {
					Android.Util.Log.Debug(logEvent.Tag, string.Format("{0} {1}", logEvent.Message, logEvent.Exception.Message));
				} else if (logEvent.Level == LogLevel.Info) {
					Android.Util.Log.Info(logEvent.Tag, string.Format("{0} {1}", logEvent.Message, logEvent.Exception.Message));
				} else if (logEvent.Level == LogLevel.Warn) {
					Android.Util.Log.Warn(logEvent.Tag, string.Format("{0} {1}", logEvent.Message, logEvent.Exception.Message));
				} else if (logEvent.Level == LogLevel.Error) {
					Android.Util.Log.Error(logEvent.Tag, string.Format("{0} {1}", logEvent.Message, logEvent.Exception.Message));
				} else if (logEvent.Level == LogLevel.Fatal) {
					// Fatal has no Android method of its own here and is written at Error
					// priority, both with and without an exception.
					Android.Util.Log.Error(logEvent.Tag, string.Format("{0} {1}", logEvent.Message, logEvent.Exception.Message));
				} else {
					Android.Util.Log.Verbose(logEvent.Tag, string.Format("{0} {1}", logEvent.Message, logEvent.Exception.Message));
				}
			} else {
				if (logEvent.Level == LogLevel.Debug) {
					Android.Util.Log.Debug(logEvent.Tag, logEvent.Message);
				} else if (logEvent.Level == LogLevel.Info) {
					Android.Util.Log.Info(logEvent.Tag, logEvent.Message);
				} else if (logEvent.Level == LogLevel.Warn) {
					Android.Util.Log.Warn(logEvent.Tag, logEvent.Message);
				} else if (logEvent.Level == LogLevel.Error) {
					Android.Util.Log.Error(logEvent.Tag, logEvent.Message);
				} else if (logEvent.Level == LogLevel.Fatal) {
					Android.Util.Log.Error(logEvent.Tag, logEvent.Message);
				} else {
					Android.Util.Log.Verbose(logEvent.Tag, logEvent.Message);
				}
			}
		}
	}
}
