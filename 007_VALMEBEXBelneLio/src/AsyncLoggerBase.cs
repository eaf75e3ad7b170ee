/*
 * Provides the ILog surface for one tag by filtering calls on the tag's configured level, turning
 * each accepted call into a LogEvent, and handing it to a subclass-defined queue through
 * DoQueueLogEvent. Every level method funnels into DoLog, which stamps the event with UTC time,
 * the tag and the calling thread's id. The protected static ProcessLogEvent is the delivery step:
 * it repeats the level check against LogConfiguration and passes the event to each configured
 * LogProvider. Subclasses own queueing and flushing, and this base holds no state beyond the tag.
 */
using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Subclasses supply DoQueueLogEvent and Flush; the level test, event construction and provider
    /// fan-out are all here.
    /// </summary>
    internal abstract class AsyncLoggerBase : ILog
    {
        /// <summary>
        /// Receives both the events built by DoLog and the events passed straight to Log(LogEvent);
        /// no level check happens on this path, so filtering at delivery time comes from
        /// ProcessLogEvent.
        /// </summary>
        protected abstract void DoQueueLogEvent(LogEvent logEvent);

        /// <summary>
        /// The base holds no queue, so draining whatever events are pending is up to the subclass.
        /// </summary>
        public abstract void Flush();

        /// <summary>
        /// Nothing is cached in these properties; each read asks LogConfiguration for the tag's
        /// level again through IsLogEnabled.
        /// </summary>
        public bool IsVerboseEnabled
        {
            get { return IsLogEnabled(LogLevel.Verbose); }
        }

        public bool IsDebugEnabled
        {
            get { return IsLogEnabled(LogLevel.Debug); }
        }

        public bool IsInfoEnabled
        {
            get { return IsLogEnabled(LogLevel.Info); }
        }

        public bool IsWarnEnabled
        {
            get { return IsLogEnabled(LogLevel.Warn); }
        }

        public bool IsErrorEnabled
        {
            get { return IsLogEnabled(LogLevel.Error); }
        }

        public bool IsFatalEnabled
        {
            get { return IsLogEnabled(LogLevel.Fatal); }
        }

        /// <summary>
        /// Set once by the constructor and copied into every event this logger creates;
        /// ProcessLogEvent filters on the event's tag, not on this property.
        /// </summary>
        public string Tag { get; private set; }

        /// <summary>
        /// A null tag is rejected up front; an empty string is not checked and is accepted.
        /// </summary>
        public AsyncLoggerBase(string tag)
        {
            if (tag == null)
            {
                throw new Exception("The tag parameter cannot be null.");
            }

            Tag = tag;
        }

        /// <summary>
        /// A level is enabled when the tag's configured level compares less than or equal to it in
        /// LogLevel's ordering; for example, with the tag configured at Warn, Warn and every level
        /// ordered after Warn pass, and levels ordered before Warn do not.
        /// </summary>
        public bool IsLogEnabled(LogLevel level)
        {
            return LogConfiguration.GetTagLogLevel(Tag) <= level;
        }

        /// <summary>
        /// All overloads of a level follow one pattern: an omitted scope, context or exception is
        /// passed on as null, and the enabled check runs first, so a disabled level builds no
        /// LogEvent and queues nothing.
        /// </summary>
        public void Verbose(string message)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, null, null, message, null);
            }
        }

        public void Verbose(LogContext context, string message)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, null, context, message, null);
            }
        }

        public void Verbose(string scope, string message)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, scope, null, message, null);
            }
        }

        public void Verbose(string scope, LogContext context, string message)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, scope, context, message, null);
            }
        }

        public void Verbose(string message, Exception ex)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, null, null, message, ex);
            }
        }

        public void Verbose(LogContext context, string message, Exception ex)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, null, context, message, ex);
            }
        }

        public void Verbose(string scope, string message, Exception ex)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, scope, null, message, ex);
            }
        }

        public void Verbose(string scope, LogContext context, string message, Exception ex)
        {
            if (IsVerboseEnabled)
            {
                DoLog(LogLevel.Verbose, scope, context, message, ex);
            }
        }

        /// <summary>
        /// Same shape as the Verbose overloads, gated by IsDebugEnabled.
        /// </summary>
        public void Debug(string message)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, null, null, message, null);
            }
        }

        public void Debug(LogContext context, string message)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, null, context, message, null);
            }
        }

        public void Debug(string scope, string message)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, scope, null, message, null);
            }
        }

        public void Debug(string scope, LogContext context, string message)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, scope, context, message, null);
            }
        }

        public void Debug(string message, Exception ex)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, null, null, message, ex);
            }
        }

        public void Debug(LogContext context, string message, Exception ex)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, null, context, message, ex);
            }
        }

        public void Debug(string scope, string message, Exception ex)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, scope, null, message, ex);
            }
        }

        public void Debug(string scope, LogContext context, string message, Exception ex)
        {
            if (IsDebugEnabled)
            {
                DoLog(LogLevel.Debug, scope, context, message, ex);
            }
        }

        /// <summary>
        /// Same shape, gated by IsInfoEnabled; the Log overloads without a level further down route
        /// to this same level.
        /// </summary>
        public void Info(string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, null, null, message, null);
            }
        }

        public void Info(LogContext context, string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, null, context, message, null);
            }
        }

        public void Info(string scope, string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, scope, null, message, null);
            }
        }

        public void Info(string scope, LogContext context, string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, scope, context, message, null);
            }
        }

        public void Info(string message, Exception ex)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, null, null, message, ex);
            }
        }

        public void Info(LogContext context, string message, Exception ex)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, null, context, message, ex);
            }
        }

        public void Info(string scope, string message, Exception ex)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, scope, null, message, ex);
            }
        }

        public void Info(string scope, LogContext context, string message, Exception ex)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, scope, context, message, ex);
            }
        }

        /// <summary>
        /// Same shape, gated by IsWarnEnabled.
        /// </summary>
        public void Warn(string message)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, null, null, message, null);
            }
        }

        public void Warn(LogContext context, string message)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, null, context, message, null);
            }
        }

        public void Warn(string scope, string message)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, scope, null, message, null);
            }
        }

        public void Warn(string scope, LogContext context, string message)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, scope, context, message, null);
            }
        }

        public void Warn(string message, Exception ex)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, null, null, message, ex);
            }
        }

        public void Warn(LogContext context, string message, Exception ex)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, null, context, message, ex);
            }
        }

        public void Warn(string scope, string message, Exception ex)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, scope, null, message, ex);
            }
        }

        public void Warn(string scope, LogContext context, string message, Exception ex)
        {
            if (IsWarnEnabled)
            {
                DoLog(LogLevel.Warn, scope, context, message, ex);
            }
        }

        /// <summary>
        /// Same shape, gated by IsErrorEnabled.
        /// </summary>
        public void Error(string message)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, null, null, message, null);
            }
        }

        public void Error(LogContext context, string message)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, null, context, message, null);
            }
        }

        public void Error(string scope, string message)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, scope, null, message, null);
            }
        }

        public void Error(string scope, LogContext context, string message)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, scope, context, message, null);
            }
        }

        public void Error(string message, Exception ex)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, null, null, message, ex);
            }
        }

        public void Error(LogContext context, string message, Exception ex)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, null, context, message, ex);
            }
        }

        public void Error(string scope, string message, Exception ex)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, scope, null, message, ex);
            }
        }

        public void Error(string scope, LogContext context, string message, Exception ex)
        {
            if (IsErrorEnabled)
            {
                DoLog(LogLevel.Error, scope, context, message, ex);
            }
        }

        /// <summary>
        /// Same shape, gated by IsFatalEnabled.
        /// </summary>
        public void Fatal(string message)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, null, null, message, null);
            }
        }

        public void Fatal(LogContext context, string message)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, null, context, message, null);
            }
        }

        public void Fatal(string scope, string message)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, scope, null, message, null);
            }
        }

        public void Fatal(string scope, LogContext context, string message)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, scope, context, message, null);
            }
        }

        public void Fatal(string message, Exception ex)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, null, null, message, ex);
            }
        }

        public void Fatal(LogContext context, string message, Exception ex)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, null, context, message, ex);
            }
        }

        public void Fatal(string scope, string message, Exception ex)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, scope, null, message, ex);
            }
        }

        public void Fatal(string scope, LogContext context, string message, Exception ex)
        {
            if (IsFatalEnabled)
            {
                DoLog(LogLevel.Fatal, scope, context, message, ex);
            }
        }

        /// <summary>
        /// Queues a caller-built event as it is, skipping the enabled check and keeping the event's
        /// own timestamp, tag and thread id; whether it reaches a provider is decided only later,
        /// by ProcessLogEvent.
        /// </summary>
        public void Log(LogEvent logEvent)
        {
            DoQueueLogEvent(logEvent);
        }

        /// <summary>
        /// Log without a level logs at Info, so it is suppressed whenever IsInfoEnabled is false;
        /// this name has no exception-taking overloads.
        /// </summary>
        public void Log(string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, null, null, message, null);
            }
        }

        public void Log(LogContext context, string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, null, context, message, null);
            }
        }

        public void Log(string scope, string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, scope, null, message, null);
            }
        }

        public void Log(string scope, LogContext context, string message)
        {
            if (IsInfoEnabled)
            {
                DoLog(LogLevel.Info, scope, context, message, null);
            }
        }

        /// <summary>
        /// The time comes from DateTime.UtcNow and the thread id from ManagedThread at the moment
        /// of the call, so both describe the caller even when the queued event is processed later.
        /// </summary>
        protected void DoLog(LogLevel level, string scope, LogContext context, string message, Exception exception)
        {
            DoQueueLogEvent(new LogEvent(DateTime.UtcNow, Tag, scope, level, context, message, exception, ManagedThread.CurrentThreadId));
        }

        /// <summary>
        /// Checks the level a second time, against the event's own tag, because events from
        /// Log(LogEvent) were never checked and the configuration may have changed since queueing;
        /// for example, an Info event queued while the tag allowed Info is dropped here if the
        /// tag's level has since been raised past Info.
        /// </summary>
        protected static void ProcessLogEvent(LogEvent logEvent)
        {
            // HasProviders is tested first, so the tag lookup is skipped entirely when no provider
            // is configured.
            if (LogConfiguration.HasProviders && LogConfiguration.GetTagLogLevel(logEvent.Tag) <= logEvent.Level)
            {
                // Providers are called synchronously in the order LogConfiguration.LogProviders
                // yields them, all with the same LogEvent instance; an exception from one provider
                // propagates out and the providers after it are not called.
                foreach (LogProvider logProvider in LogConfiguration.LogProviders)
                {
                    logProvider.Log(logEvent);
                }
            }
        }
    }
}
