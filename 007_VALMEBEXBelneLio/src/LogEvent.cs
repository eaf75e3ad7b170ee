using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// One log entry, as handed to the log providers.
	/// </summary>
	public class LogEvent
	{
		public DateTime Timestamp { get; private set; }

		public string Tag { get; private set; }

		public string Scope { get; private set; }

		public LogLevel Level { get; private set; }

		public LogLevel LogLevel
		{
			get { return Level; }
		}

		public LogContext Context { get; private set; }

		public string Message { get; private set; }

		public Exception Exception { get; private set; }

		public long ThreadId { get; private set; }

		public LogEvent(DateTime timestamp, string tag, string scope, LogLevel level, LogContext context, string message, Exception exception, long threadId)
		{
			Timestamp = timestamp;
			Tag = tag;
			Scope = scope;
			Level = level;
			Context = context;
			Message = message;
			Exception = exception;
			ThreadId = threadId;
		}
	}
}
