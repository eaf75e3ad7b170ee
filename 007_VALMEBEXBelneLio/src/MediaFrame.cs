/*
 * Base class for a media frame: a collection of buffers for one moment of media, plus RTP and
 * timing metadata. The constructors set every numeric timing and identity field to -1, meaning
 * unset. Subclasses supply the concrete frame through CreateInstance and the buffer collection
 * through CreateMediaBufferCollection, and Clone relies on both. The GetBuffer lookups scan from
 * the newest buffer backward. The static helpers convert between system timestamps and clock-rate
 * timestamps.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public abstract class MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		: Dynamic
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
	{
		private static ILog _log = Log.GetLogger(typeof(MediaFrame<,,,>));

		private TBufferCollection _Buffers;
		protected abstract TBufferCollection CreateMediaBufferCollection();
		public abstract TFrame CreateInstance();

		public System.Int64 SynchronizationSource { get; set; }
		public System.String Mid { get; set; }
		public System.String RtpStreamId { get; set; }
		public System.String RepairedRtpStreamId { get; set; }
		public System.Int64[] ContributingSources { get; set; }
		public System.Int64 SystemTimestamp { get; set; }
		[Obsolete("Use SystemTimestamp instead.")]
		public System.Int64 NtpTimestampTicks { get { return SystemTimestamp; } set { SystemTimestamp = value; } }
		public System.Int64 Timestamp { get; set; }
		public System.Int64 NetworkSystemTimestamp { get; set; }
		public System.Int64 TransportSystemTimestamp { get; set; }
		public System.Int64 RtpTimestamp { get; set; }
		public System.Int64 SequenceNumber { get; set; }
		public System.Int32 RtpSequenceNumber { get; set; }
		public System.Boolean Synchronized { get; set; }
		/// <summary>
		/// Recomputed on every read as the sum of each buffer's Footprint; a frame with no buffers
		/// reports 0.
		/// </summary>
		public System.Int32 Footprint
		{
			get
			{
				var footprint = 0;

				foreach (var buffer in Buffers)
				{
					footprint = footprint + buffer.Footprint;
				}

				return footprint;
			}
		}
		public System.Boolean Discard { get; set; }
		internal VALMEBEX.BelneLio.Diagnostics.DurationSample DurationSample { get; set; }

		public MediaFrame()
		{
			Initialize();
		}
		public MediaFrame(TBuffer buffer)
		{
			Initialize();

			AddBuffer(buffer);
		}
		public MediaFrame(TBuffer[] buffers)
		{
			Initialize();

			AddBuffers(buffers);
		}
		/// <summary>
		/// Runs before any buffer is added, so a subclass's CreateMediaBufferCollection must work
		/// during base construction.
		/// </summary>
		private void Initialize()
		{
			SynchronizationSource = -1;
			SystemTimestamp = -1;
			Timestamp = -1;
			NetworkSystemTimestamp = -1;
			TransportSystemTimestamp = -1;
			RtpTimestamp = -1;
			SequenceNumber = -1;
			RtpSequenceNumber = -1;

			_Buffers = CreateMediaBufferCollection();
		}

		public TBuffer[] Buffers
		{
			get
			{
				return _Buffers.Values;
			}
			set
			{
				_Buffers.Replace(value);
			}
		}
		public TBuffer Buffer
		{
			get
			{
				return _Buffers.Value;
			}
			set
			{
				_Buffers.Value = value;
			}
		}

		/// <summary>
		/// Reads the final element of Values, which is the most recently added buffer.
		/// </summary>
		public TBuffer LastBuffer
		{
			get
			{
				return _Buffers.Values[_Buffers.Values.Length - 1];
			}
		}

		public void AddBuffer(TBuffer buffer)
		{
			_Buffers.Add(buffer);
		}
		public void RemoveBuffer(TBuffer buffer)
		{
			_Buffers.Remove(buffer);
		}
		public void AddBuffers(TBuffer[] buffers)
		{
			_Buffers.AddMany(buffers);
		}
		public void RemoveBuffers(TBuffer[] buffers)
		{
			_Buffers.RemoveMany(buffers);
		}
		public void RemoveBuffers()
		{
			_Buffers.RemoveAll();
		}

		/// <summary>
		/// The search runs from the end, so when several buffers share the format name (compared
		/// case-insensitively), the most recently added one is returned; no match gives null.
		/// </summary>
		public TBuffer GetBuffer(System.String formatName)
		{
			var buffers = Buffers;

			for (int index = buffers.Length - 1; index >= 0; index--)
			{
				var buffer = buffers[index];

				if (buffer.Format.Name.Equals(formatName, System.StringComparison.OrdinalIgnoreCase))
				{
					return buffer;
				}
			}

			return null;
		}
		public TBuffer GetBuffer(TFormat format)
		{
			var buffers = Buffers;

			for (int index = buffers.Length - 1; index >= 0; index--)
			{
				var buffer = buffers[index];

				if (buffer.Format.IsCompatible(format))
				{
					return buffer;
				}
			}

			return null;
		}
		/// <summary>
		/// Needs both an exact SourceId match, using string equality, and a compatible format.
		/// </summary>
		public TBuffer GetBuffer(TFormat format, System.String sourceId)
		{
			var buffers = Buffers;

			for (int index = buffers.Length - 1; index >= 0; index--)
			{
				var buffer = buffers[index];

				if (buffer.SourceId == sourceId && buffer.Format.IsCompatible(format))
				{
					return buffer;
				}
			}

			return null;
		}
		public TBuffer GetBuffer(System.Boolean isPacketized)
		{
			var buffers = Buffers;

			for (int index = buffers.Length - 1; index >= 0; index--)
			{
				var buffer = buffers[index];

				if (buffer.Format.IsPacketized == isPacketized)
				{
					return buffer;
				}
			}

			return null;
		}
		public TBuffer GetBuffer(System.Boolean isPacketized, System.Boolean isEncrypted)
		{
			var buffers = Buffers;

			for (int index = buffers.Length - 1; index >= 0; index--)
			{
				var buffer = buffers[index];

				if (buffer.Format.IsPacketized == isPacketized && buffer.Format.IsEncrypted == isEncrypted)
				{
					return buffer;
				}
			}

			return null;
		}

		public System.Boolean HasBuffer(TFormat format)
		{
			return (GetBuffer(format) != null);
		}
		public System.Boolean HasBuffer(TFormat format, System.String sourceId)
		{
			return (GetBuffer(format, sourceId) != null);
		}

		/// <summary>
		/// Each buffer is cloned into the new instance while the scalar metadata is copied across,
		/// and ContributingSources goes through Utility.CloneLongArray. CreateInstance must return
		/// a frame with no buffers, otherwise the clone gains extra ones.
		/// </summary>
		public virtual TFrame Clone()
		{
			var clone = CreateInstance();

			if (DynamicProperties != null)
			{
				clone.DynamicProperties = DynamicProperties;
			}

			for (int index = 0; index < Buffers.Length; index++)
			{
				clone.AddBuffer(Buffers[index].Clone());
			}

			clone.SynchronizationSource = SynchronizationSource;
			clone.ContributingSources = Utility.CloneLongArray(ContributingSources);
			clone.SystemTimestamp = SystemTimestamp;
			clone.Timestamp = Timestamp;
			clone.NetworkSystemTimestamp = NetworkSystemTimestamp;
			clone.TransportSystemTimestamp = TransportSystemTimestamp;
			clone.RtpTimestamp = RtpTimestamp;
			clone.SequenceNumber = SequenceNumber;
			clone.RtpSequenceNumber = RtpSequenceNumber;
			clone.Synchronized = Synchronized;
			clone.Mid = Mid;
			clone.RtpStreamId = RtpStreamId;
			clone.RepairedRtpStreamId = RepairedRtpStreamId;
			clone.DurationSample = DurationSample;
			clone.Discard = Discard;

			return clone;
		}

		/// <summary>
		/// Keep and Free forward to each buffer and return this frame typed as TFrame, so calls can
		/// be chained.
		/// </summary>
		public TFrame Keep()
		{
			foreach (TBuffer buffer in Buffers)
			{
				buffer.Keep();
			}

			return this as TFrame;
		}
		public TFrame Free()
		{
			foreach (TBuffer buffer in Buffers)
			{
				buffer.Free();
			}

			return this as TFrame;
		}

		/// <summary>
		/// Rescales Timestamp from inputClockRate to outputClockRate around baseTimestamp. For
		/// example, with base 1000, Timestamp 1900, input 90000 and output 48000: 900 * 48000 /
		/// 90000 = 480, giving 1480.
		/// </summary>
		public void UpdateTimestamp(System.Int64 baseTimestamp, System.Int64 baseRtpTimestamp, System.Int32 inputClockRate, System.Int32 outputClockRate)
		{
			// timestamp

			var inTimestampDiff = Timestamp - baseTimestamp;
			Timestamp = baseTimestamp + (inTimestampDiff * outputClockRate / inputClockRate);

			// rtp timestamp

			if (RtpTimestamp != -1 && baseRtpTimestamp != -1)
			{
				var inRtpTimestampDiff = RtpTimestamp - baseRtpTimestamp;
				// Rescales the same way, then wraps modulo 2^32 (UInt32.MaxValue + 1) to stay in
				// the 32-bit RTP timestamp range. This runs only when both values are set.
				RtpTimestamp = (baseRtpTimestamp + (inRtpTimestampDiff * outputClockRate / inputClockRate)) % (UInt32.MaxValue + (Int64)1);
			}
		}

		/// <summary>
		/// Inverse of CalculateTimestamp: clock-rate units since baseTimestamp become ticks and are
		/// added to baseSystemTimestamp. At clockRate 90000, a difference of 90000 adds one second
		/// of ticks.
		/// </summary>
		public static System.Int64 CalculateSystemTimestamp(System.Int64 baseSystemTimestamp, System.Int64 timestamp, System.Int32 clockRate, System.Int64 baseTimestamp)
		{
			return baseSystemTimestamp + (((timestamp - baseTimestamp) * Constants.TicksPerSecond) / clockRate);
		}
		public static System.Int64 CalculateTimestamp(System.Int64 baseSystemTimestamp, System.Int64 systemTimestamp, System.Int32 clockRate)
		{
			return CalculateTimestamp(baseSystemTimestamp, systemTimestamp, clockRate, 0);
		}
		/// <summary>
		/// The tick difference is multiplied by clockRate before the division by TicksPerSecond, so
		/// integer division truncates only once. One second of ticks past the base at 90000 gives
		/// baseTimestamp + 90000.
		/// </summary>
		public static System.Int64 CalculateTimestamp(System.Int64 baseSystemTimestamp, System.Int64 systemTimestamp, System.Int32 clockRate, System.Int64 baseTimestamp)
		{
			return (baseTimestamp + ((systemTimestamp - baseSystemTimestamp) * clockRate) / Constants.TicksPerSecond);
		}
	}
}
