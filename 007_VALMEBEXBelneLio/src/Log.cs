/*
 * Hands out one cached logger per tag, plus a shared logger tagged "VALMEBEX.BelneLio" that the
 * static level checks and the Verbose through Fatal overloads forward to. GetLogger(Type) uses the
 * type's full name as the tag. The private GetLogger(string) looks that tag up under a lock and
 * creates an AsyncLogger the first time, so later calls with the same tag get the same instance.
 * The default level and the providers live in LogConfiguration, and this class passes calls
 * straight through to it.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Entry point of logging: per-type loggers, the shared "VALMEBEX.BelneLio" logger and the providers.
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// Guards _loggers, so that lookup and insert happen as one step when threads ask for the
		/// same tag at once.
		/// </summary>
		private static readonly object _loggersLock = new object();
		/// <summary>
		/// Maps a tag to its logger. Entries are added but never removed here, so a logger lives as
		/// long as the process.
		/// </summary>
		private static readonly Dictionary<string, ILog> _loggers = new Dictionary<string, ILog>();
		/// <summary>
		/// Static initializers run in textual order, and this call reads _loggersLock and _loggers.
		/// Moving this line above them would make GetLogger see null fields during type
		/// initialization.
		/// </summary>
		private static readonly ILog _log = GetLogger("VALMEBEX.BelneLio");

		/// <summary>
		/// Reads and writes the setting held by LogConfiguration. A change here is visible to every
		/// caller of that setting, not just to loggers created afterwards.
		/// </summary>
		public static LogLevel DefaultLogLevel
		{
			get { return LogConfiguration.DefaultLogLevel; }
			set { LogConfiguration.DefaultLogLevel = value; }
		}

		/// <summary>
		/// Adds the provider to LogConfiguration, where the loggers' output goes.
		/// </summary>
		public static void RegisterProvider(LogProvider provider)
		{
			LogConfiguration.AddProvider(provider);
		}

		/// <summary>
		/// Returns LogConfiguration's result, so false means that call reported the provider was
		/// not removed.
		/// </summary>
		public static bool UnregisterProvider(LogProvider provider)
		{
			return LogConfiguration.RemoveProvider(provider);
		}

		/// <summary>
		/// A null type is rejected up front, before type.FullName would throw a less clear
		/// NullReferenceException.
		/// </summary>
		public static ILog GetLogger(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			return GetLogger(type.FullName);
		}

		/// <summary>
		/// Private, so outside code gets loggers only by type. Inside this class it also builds the
		/// shared tagged logger.
		/// </summary>
		private static ILog GetLogger(string tag)
		{
			lock (_loggersLock)
			{
				ILog logger;
				// On a hit, the cached logger is returned. For example, two classes calling
				// GetLogger(typeof(LocalMedia)) both receive the single AsyncLogger stored under
				// "VALMEBEX.BelneLio.LocalMedia".
				if (!_loggers.TryGetValue(tag, out logger))
				{
					// Created and stored while the lock is still held, so two racing callers
					// cannot end up with different loggers for one tag.
					logger = new AsyncLogger(tag);
					_loggers[tag] = logger;
				}
				return logger;
			}
		}

		/// <summary>
		/// Waits until the queued log events have reached the providers.
		/// </summary>
		public static void Flush()
		{
			_log.Flush();
		}

		/// <summary>
		/// These report the shared logger's levels, so a check here can differ from a per-type
		/// logger only if the logger itself applies per-tag rules.
		/// </summary>
		public static bool IsVerboseEnabled
		{
			get { return _log.IsVerboseEnabled; }
		}

		public static bool IsDebugEnabled
		{
			get { return _log.IsDebugEnabled; }
		}

		public static bool IsInfoEnabled
		{
			get { return _log.IsInfoEnabled; }
		}

		public static bool IsWarnEnabled
		{
			get { return _log.IsWarnEnabled; }
		}

		public static bool IsErrorEnabled
		{
			get { return _log.IsErrorEnabled; }
		}

		public static bool IsFatalEnabled
		{
			get { return _log.IsFatalEnabled; }
		}

		/// <summary>
		/// Lets callers skip building an expensive message when the shared logger would drop it at
		/// this level.
		/// </summary>
		public static bool IsLogEnabled(LogLevel level)
		{
			return _log.IsLogEnabled(level);
		}

		/// <summary>
		/// Each overload passes its arguments unchanged to the shared logger, so these messages
		/// carry the "VALMEBEX.BelneLio" tag rather than the caller's type name.
		/// </summary>
		public static void Verbose(string message) { _log.Verbose(message); }
		public static void Verbose(string scope, string message) { _log.Verbose(scope, message); }
		public static void Verbose(string message, Exception ex) { _log.Verbose(message, ex); }
		public static void Verbose(string scope, string message, Exception ex) { _log.Verbose(scope, message, ex); }
		public static void Verbose(LogContext context, string message) { _log.Verbose(context, message); }
		public static void Verbose(string scope, LogContext context, string message) { _log.Verbose(scope, context, message); }
		public static void Verbose(LogContext context, string message, Exception ex) { _log.Verbose(context, message, ex); }
		public static void Verbose(string scope, LogContext context, string message, Exception ex) { _log.Verbose(scope, context, message, ex); }

		public static void Debug(string message) { _log.Debug(message); }
		public static void Debug(string scope, string message) { _log.Debug(scope, message); }
		public static void Debug(string message, Exception ex) { _log.Debug(message, ex); }
		public static void Debug(string scope, string message, Exception ex) { _log.Debug(scope, message, ex); }
		public static void Debug(LogContext context, string message) { _log.Debug(context, message); }
		public static void Debug(string scope, LogContext context, string message) { _log.Debug(scope, context, message); }
		public static void Debug(LogContext context, string message, Exception ex) { _log.Debug(context, message, ex); }
		public static void Debug(string scope, LogContext context, string message, Exception ex) { _log.Debug(scope, context, message, ex); }

		public static void Info(string message) { _log.Info(message); }
		public static void Info(string scope, string message) { _log.Info(scope, message); }
		public static void Info(string message, Exception ex) { _log.Info(message, ex); }
		public static void Info(string scope, string message, Exception ex) { _log.Info(scope, message, ex); }
		public static void Info(LogContext context, string message) { _log.Info(context, message); }
		public static void Info(string scope, LogContext context, string message) { _log.Info(scope, context, message); }
		public static void Info(LogContext context, string message, Exception ex) { _log.Info(context, message, ex); }
		public static void Info(string scope, LogContext context, string message, Exception ex) { _log.Info(scope, context, message, ex); }

		public static void Warn(string message) { _log.Warn(message); }
		public static void Warn(string scope, string message) { _log.Warn(scope, message); }
		public static void Warn(string message, Exception ex) { _log.Warn(message, ex); }
		public static void Warn(string scope, string message, Exception ex) { _log.Warn(scope, message, ex); }
		public static void Warn(LogContext context, string message) { _log.Warn(context, message); }
		public static void Warn(string scope, LogContext context, string message) { _log.Warn(scope, context, message); }
		public static void Warn(LogContext context, string message, Exception ex) { _log.Warn(context, message, ex); }
		public static void Warn(string scope, LogContext context, string message, Exception ex) { _log.Warn(scope, context, message, ex); }

		public static void Error(string message) { _log.Error(message); }
		public static void Error(string scope, string message) { _log.Error(scope, message); }
		public static void Error(string message, Exception ex) { _log.Error(message, ex); }
		public static void Error(string scope, string message, Exception ex) { _log.Error(scope, message, ex); }
		public static void Error(LogContext context, string message) { _log.Error(context, message); }
		public static void Error(string scope, LogContext context, string message) { _log.Error(scope, context, message); }
		public static void Error(LogContext context, string message, Exception ex) { _log.Error(context, message, ex); }
		public static void Error(string scope, LogContext context, string message, Exception ex) { _log.Error(scope, context, message, ex); }

		/// <summary>
		/// The Fatal overloads mirror the other levels one for one: the same eight argument shapes,
		/// forwarded to the shared logger.
		/// </summary>
		public static void Fatal(string message) { _log.Fatal(message); }
		public static void Fatal(string scope, string message) { _log.Fatal(scope, message); }
		public static void Fatal(string message, Exception ex) { _log.Fatal(message, ex); }
		public static void Fatal(string scope, string message, Exception ex) { _log.Fatal(scope, message, ex); }
		public static void Fatal(LogContext context, string message) { _log.Fatal(context, message); }
		public static void Fatal(string scope, LogContext context, string message) { _log.Fatal(scope, context, message); }
		public static void Fatal(LogContext context, string message, Exception ex) { _log.Fatal(context, message, ex); }
		public static void Fatal(string scope, LogContext context, string message, Exception ex) { _log.Fatal(scope, context, message, ex); }
	}
}
