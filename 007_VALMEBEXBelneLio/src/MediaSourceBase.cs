/*
 * Shared base for media sources: a generated Id, abstract asynchronous Start and Stop, and a log
 * context. The log context is created lazily and is stamped with the Id and Tag whenever it is
 * created or replaced.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public abstract class MediaSourceBase : Dynamic
	{
		private readonly String _id = Utility.GenerateId();
		private LogContext _logContext;

		public abstract Future<Object> Start();
		public abstract Future<Object> Stop();

		/// <summary>
		/// Created on first read with the current Tag as its label, so a Tag set after that first
		/// read is not reflected until UpdateLogContext runs.
		/// </summary>
		protected internal LogContext LogContext
		{
			get
			{
				if (_logContext == null)
				{
					_logContext = new LogContext { MediaSourceId = Id, Label = Tag };
				}
				return _logContext;
			}
		}

		/// <summary>
		/// Null gives a fresh context; either way the Id and current Tag are written onto it
		/// afterward.
		/// </summary>
		internal void UpdateLogContext(LogContext context)
		{
			if (context != null)
			{
				_logContext = context.Clone();
			}
			else
			{
				_logContext = new LogContext();
			}
			_logContext.MediaSourceId = Id;
			_logContext.Label = Tag;
		}
		public String Id { get { return _id; } }
		public String ExternalId { get; set; }
		public String Tag { get; set; }
	}
}
