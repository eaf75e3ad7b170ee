/*
 * Base for media sinks that gives each instance a generated Id and keeps a log context that is
 * replaced on every update.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public abstract class MediaSinkBase : Dynamic
	{
		private String _Id = Utility.GenerateId();
		public String Id { get { return _Id; } }
		public String ExternalId { get; set; }
		public String Tag { get; set; }
		public LogContext LogContext { get; protected set; }

		public void UpdateLogContext(LogContext context)
		{
			if (context != null)
			{
				LogContext = context.Clone();
			}
			else
			{
				LogContext = new LogContext();
			}
		}
	}
}
