/*
 * Funnels log events from every logger instance into one static queue and hands them one at a time
 * to ProcessLogEvent on a single background thread, which the first queued event starts.
 * _queueLock guards both the queue and _processing. The worker and flushing threads wake each
 * other with Monitor pulses, and a flush ends once the queue is empty and no event is
 * mid-processing.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The logger handed out by <see cref="Log.GetLogger(Type)"/>. Events are queued and written to the
	/// providers by one background thread, so logging never blocks on a slow provider.
	/// </summary>
	internal class AsyncLogger : AsyncLoggerBase
	{
		private static readonly object _queueLock = new object();
		private static readonly Queue<LogEvent> _queue = new Queue<LogEvent>();
		private static Thread _thread;
		private static bool _processing;

		static AsyncLogger()
		{
			// Gives still-queued events up to two seconds at process exit, because the worker is a
			// background thread and ends with the process.
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => FlushQueue(TimeSpan.FromSeconds(2));
		}

		public AsyncLogger(string tag)
			: base(tag)
		{
		}

		protected override void DoQueueLogEvent(LogEvent logEvent)
		{
			if (logEvent == null || !LogConfiguration.HasProviders)
			{
				return;
			}
			lock (_queueLock)
			{
				_queue.Enqueue(logEvent);
				if (_thread == null)
				{
					_thread = new Thread(Run);
					_thread.IsBackground = true;
					_thread.Name = "VALMEBEX.BelneLio.Log";
					_thread.Start();
				}
				Monitor.PulseAll(_queueLock);
			}
		}

		public override void Flush()
		{
			FlushQueue(Timeout.InfiniteTimeSpan);
		}

		/// <summary>
		/// Waits until every queued event has been handed to the providers.
		/// </summary>
		internal static void FlushQueue(TimeSpan timeout)
		{
			// If the worker thread flushed, it would wait forever on its own _processing flag, so
			// it returns at once.
			if (_thread != null && Thread.CurrentThread == _thread)
			{
				return;
			}
			var deadline = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
			lock (_queueLock)
			{
				while (_queue.Count > 0 || _processing)
				{
					if (deadline == DateTime.MaxValue)
					{
						Monitor.Wait(_queueLock);
					}
					else
					{
						var left = deadline - DateTime.UtcNow;
						if (left <= TimeSpan.Zero || !Monitor.Wait(_queueLock, left))
						{
							return;
						}
					}
				}
			}
		}

		private static void Run()
		{
			while (true)
			{
				LogEvent logEvent;
				lock (_queueLock)
				{
					// Clearing _processing and pulsing here releases any waiting flusher once the
					// previous event is finished.
					_processing = false;
					Monitor.PulseAll(_queueLock);
					while (_queue.Count == 0)
					{
						Monitor.Wait(_queueLock);
					}
					logEvent = _queue.Dequeue();
					_processing = true;
				}
				try
				{
					ProcessLogEvent(logEvent);
				}
				catch (Exception ex)
				{
					System.Diagnostics.Debug.WriteLine("Could not process log event: " + ex);
				}
			}
		}
	}
}
