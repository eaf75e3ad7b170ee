/*
 * Log provider that writes each formatted log line to debug output through Debug.WriteLine.
 */
using System.Diagnostics;

namespace VALMEBEX.BelneLio
{
	public class DebugLogProvider : LogProvider
	{
		public DebugLogProvider()
			: base()
		{
		}

		public DebugLogProvider(LogLevel level)
		{
			Level = level;
		}

		protected override void DoLog(LogEvent logEvent)
		{
			Debug.WriteLine(GenerateLogLine(logEvent));
		}
	}
}
