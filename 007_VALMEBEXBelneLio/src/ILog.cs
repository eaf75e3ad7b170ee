/*
 * Logging contract with six levels from Verbose to Fatal, each offered with and without a scope,
 * an exception and a LogContext. Generic Log methods cover messages without a level argument, and
 * level checks let callers find out whether a level is enabled before they log.
 */
namespace VALMEBEX.BelneLio {

	public interface ILog {

		/// <summary>
		/// Tag is read-only, so it is fixed by the implementation rather than by callers.
		/// </summary>
		string Tag { get; }

		void Flush();

		/// <summary>
		/// Each level has four plain overloads: message only, scope plus message, message plus
		/// exception, and all three; scope always comes first and the exception always last.
		/// </summary>
		void Verbose(string message);

		void Verbose(string scope, string message);

		void Verbose(string message, System.Exception ex);

		void Verbose(string scope, string message, System.Exception ex);

		void Debug(string message);

		void Debug(string scope, string message);

		void Debug(string message, System.Exception ex);

		void Debug(string scope, string message, System.Exception ex);

		void Info(string message);

		void Info(string scope, string message);

		void Info(string message, System.Exception ex);

		void Info(string scope, string message, System.Exception ex);

		void Warn(string message);

		void Warn(string scope, string message);

		void Warn(string message, System.Exception ex);

		void Warn(string scope, string message, System.Exception ex);

		void Error(string message);

		void Error(string scope, string message);

		void Error(string message, System.Exception ex);

		void Error(string scope, string message, System.Exception ex);

		void Fatal(string message);

		void Fatal(string scope, string message);

		void Fatal(string message, System.Exception ex);

		void Fatal(string scope, string message, System.Exception ex);

		/// <summary>
		/// Log accepts a prebuilt LogEvent or a bare message, neither of which takes a level
		/// argument.
		/// </summary>
		void Log(LogEvent logEvent);

		void Log(string message);

		void Log(string scope, string message);

		/// <summary>
		/// The context overloads mirror the plain ones, with LogContext after the scope and before
		/// the message.
		/// </summary>
		void Verbose(LogContext context, string message);

		void Verbose(string scope, LogContext context, string message);

		void Verbose(LogContext context, string message, System.Exception ex);

		void Verbose(string scope, LogContext context, string message, System.Exception ex);

		void Debug(LogContext context, string message);

		void Debug(string scope, LogContext context, string message);

		void Debug(LogContext context, string message, System.Exception ex);

		void Debug(string scope, LogContext context, string message, System.Exception ex);

		void Info(LogContext context, string message);

		void Info(string scope, LogContext context, string message);

		void Info(LogContext context, string message, System.Exception ex);

		void Info(string scope, LogContext context, string message, System.Exception ex);

		void Warn(LogContext context, string message);

		void Warn(string scope, LogContext context, string message);

		void Warn(LogContext context, string message, System.Exception ex);

		void Warn(string scope, LogContext context, string message, System.Exception ex);

		void Error(LogContext context, string message);

		void Error(string scope, LogContext context, string message);

		void Error(LogContext context, string message, System.Exception ex);

		void Error(string scope, LogContext context, string message, System.Exception ex);

		void Fatal(LogContext context, string message);

		void Fatal(string scope, LogContext context, string message);

		void Fatal(LogContext context, string message, System.Exception ex);

		void Fatal(string scope, LogContext context, string message, System.Exception ex);

		/// <summary>
		/// The Log overloads that take a context have no exception variant.
		/// </summary>
		void Log(LogContext context, string message);

		void Log(string scope, LogContext context, string message);

		/// <summary>
		/// IsLogEnabled takes the level as an argument, while the properties below give a fixed
		/// check for each level.
		/// </summary>
		bool IsLogEnabled(LogLevel level);

		/// <summary>
		/// One property exists for each of the six levels used by the logging methods above.
		/// </summary>
		bool IsVerboseEnabled { get; }

		bool IsDebugEnabled { get; }

		bool IsInfoEnabled { get; }

		bool IsWarnEnabled { get; }

		bool IsErrorEnabled { get; }

		bool IsFatalEnabled { get; }


	}
}
