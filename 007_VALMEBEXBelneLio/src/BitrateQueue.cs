using System;
using System.Collections.Generic;
using System.Threading;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A packet queue that releases packets no faster than a given bitrate.
	/// </summary>
	public class BitrateQueue
	{
		private static ILog _Log = Log.GetLogger(typeof(BitrateQueue));

		private const int IntervalMillis = 5;

		private class Item
		{
			public DataBuffer Buffer;
			public string IPAddress;
			public int Port;
			public object State;
		}

		private readonly Queue<Item> _Items = new Queue<Item>();
		private readonly object _Lock = new object();
		private Timer _Timer;
		private long _LastTicks;
		private double _Credit;
		private bool _Destroyed;
		private int _Bitrate = -1;

		/// <summary>
		/// Gets or sets the bitrate in kbps. -1 (the default) means unlimited.
		/// </summary>
		public int Bitrate
		{
			get { return _Bitrate; }
			// Any negative value is stored as -1, the unlimited setting.
			set { _Bitrate = value < 0 ? -1 : value; }
		}

		/// <summary>
		/// Gets or sets the maximum number of queued packets (-1 for no limit). Packets beyond it are dropped.
		/// </summary>
		public int MaxQueuedPackets { get; set; }

		/// <summary>
		/// Gets the number of queued packets.
		/// </summary>
		public int Count
		{
			get
			{
				lock (_Lock)
				{
					return _Items.Count;
				}
			}
		}

		/// <summary>
		/// Raised when a packet leaves the queue.
		/// </summary>
		public event Action4<DataBuffer, string, int, object> OnDequeue;

		public BitrateQueue()
		{
			MaxQueuedPackets = -1;
		}

		/// <summary>
		/// Adds a packet to the queue.
		/// </summary>
		public void Enqueue(DataBuffer buffer, string ipAddress, int port, object state)
		{
			lock (_Lock)
			{
				if (_Destroyed)
				{
					return;
				}
				// With MaxQueuedPackets set to 0, every packet is dropped.
				if (MaxQueuedPackets >= 0 && _Items.Count >= MaxQueuedPackets)
				{
					_Log.Debug("Bitrate queue is full. Dropping packet.");
					return;
				}
				// Each Keep is paired with exactly one Free, in Tick after the handler runs or in
				// Destroy.
				buffer.Keep();
				_Items.Enqueue(new Item { Buffer = buffer, IPAddress = ipAddress, Port = port, State = state });
				// The timer runs only while packets wait. Restarting it with zero credit means
				// idle time earns no send allowance.
				if (_Timer == null)
				{
					_LastTicks = ManagedStopwatch.GetTimestamp();
					_Credit = 0;
					_Timer = new Timer(Tick, null, 0, IntervalMillis);
				}
			}
		}

		private void Tick(object state)
		{
			var ready = new List<Item>();
			lock (_Lock)
			{
				if (_Destroyed)
				{
					return;
				}
				var now = ManagedStopwatch.GetTimestamp();
				var elapsedSeconds = (now - _LastTicks) / (double)Constants.TicksPerSecond;
				_LastTicks = now;

				var bitrate = _Bitrate;
				if (bitrate < 0)
				{
					// Unlimited: the whole queue is released on this tick.
					ready.AddRange(_Items);
					_Items.Clear();
				}
				else
				{
					// bytes allowed for the elapsed time, capped to avoid long bursts after idle time
					var bytesPerSecond = bitrate * 1000.0 / 8.0;
					var headLength = _Items.Count > 0 ? _Items.Peek().Buffer.Length : 0;
					// The cap is never below the head packet's length, so a large packet can
					// always be sent. Example: at 1000 kbps, 125,000 B/s gives a cap of
					// max(12,500, 1500, head); at 64 kbps, 8000 B/s gives 1500.
					_Credit = Math.Min(_Credit + bytesPerSecond * elapsedSeconds, Math.Max(Math.Max(bytesPerSecond * 0.1, 1500), headLength));
					// Strict FIFO order: a head packet larger than the credit holds back every
					// packet behind it.
					while (_Items.Count > 0 && _Items.Peek().Buffer.Length <= _Credit)
					{
						var item = _Items.Dequeue();
						_Credit -= item.Buffer.Length;
						ready.Add(item);
					}
				}
				// The next Enqueue restarts the timer.
				if (_Items.Count == 0 && _Timer != null)
				{
					_Timer.Dispose();
					_Timer = null;
				}
			}
			// Handlers run after the lock is released, so a slow handler does not block Enqueue or
			// Destroy.
			foreach (var item in ready)
			{
				try
				{
					var onDequeue = OnDequeue;
					if (onDequeue != null)
					{
						onDequeue(item.Buffer, item.IPAddress, item.Port, item.State);
					}
				}
				catch (Exception ex)
				{
					_Log.Error("An unexpected exception was thrown while dequeuing a packet.", ex);
				}
				finally
				{
					item.Buffer.Free();
				}
			}
		}

		/// <summary>
		/// Stops the queue and drops the queued packets.
		/// </summary>
		public void Destroy()
		{
			lock (_Lock)
			{
				// Once set, later Enqueue calls are ignored and pending ticks return without
				// sending.
				_Destroyed = true;
				if (_Timer != null)
				{
					_Timer.Dispose();
					_Timer = null;
				}
				while (_Items.Count > 0)
				{
					_Items.Dequeue().Buffer.Free();
				}
			}
		}
	}
}
