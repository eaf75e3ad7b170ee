using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base media buffer class.
	/// </summary>
	/// <typeparam name="TFormat">The buffer format type parameter.</typeparam>
	/// <typeparam name="TBuffer">The actual buffer type parameter.</typeparam>
	public abstract class MediaBuffer<TFormat, TBuffer> : Dynamic
		where TFormat : MediaFormat<TFormat>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
	{
		/// <summary>
		/// The array is never set to null through the setters, but it stays null after the
		/// parameterless constructor until DataBuffer or DataBuffers is assigned. Footprint, Keep,
		/// TryKeep and Free enumerate it, so they need it to be set first.
		/// </summary>
		private DataBuffer[] _DataBuffers;
		private TFormat _Format;

		/// <summary>
		/// Whether or not the buffer is muted.
		/// </summary>
		public abstract bool IsMuted { get; }

		/// <summary>
		/// Whether or not the buffer is packetized.
		/// </summary>
		internal virtual bool IsPacketized
		{
			get
			{
				// Plain buffers report false; the packetized audio and video buffers override this
				// to return true.
				return false;
			}
		}

		/// <summary>
		/// Mutes the buffer.
		/// </summary>
		/// <returns>True if successful; otherwise, false.</returns>
		public abstract bool Mute();

		/// <summary>
		/// Create a new instance of the media buffer.
		/// </summary>
		/// <returns>The new media buffer instance.</returns>
		protected abstract TBuffer CreateInstance();

		/// <summary>
		/// The single RTP packet header.
		/// </summary>
		public RtpPacketHeader RtpHeader
		{
			get
			{
				return Utility.FirstOrDefault<RtpPacketHeader>(RtpHeaders);
			}
			set
			{
				// A null header clears the array rather than storing a one-element array holding
				// null, so RtpHeaders is null afterwards.
				RtpHeaders = value == null ? null : new RtpPacketHeader[] { value };
			}
		}

		/// <summary>
		/// The individual RTP packet headers.
		/// </summary>
		public RtpPacketHeader[] RtpHeaders { get; set; }

		/// <summary>
		/// The source ID.
		/// </summary>
		public string SourceId { get; set; }

		/// <summary>
		/// Gets the length of the combined data buffer in bytes.
		/// </summary>
		public int Footprint
		{
			get
			{
				// Sums the lengths of all data buffers, e.g. buffers of 160 and 320 bytes give a
				// footprint of 480.
				int footprint = 0;

				foreach (var buffer in DataBuffers)
				{
					footprint += buffer.Length;
				}

				return footprint;
			}
		}

		/// <summary>
		/// The single data buffer.
		/// </summary>
		public DataBuffer DataBuffer
		{
			get
			{
				return Utility.FirstOrDefault<DataBuffer>(DataBuffers);
			}
			set
			{
				if (value == null)
				{
					throw new Exception("Data buffer cannot be null.");
				}

				// Replaces the whole array with one element, dropping any other buffers held
				// before.
				_DataBuffers = new DataBuffer[] { value };
			}
		}

		/// <summary>
		/// The individual data buffers.
		/// </summary>
		public DataBuffer[] DataBuffers
		{
			get
			{
				return _DataBuffers;
			}
			set
			{
				if (value == null)
				{
					throw new Exception("Data buffers cannot be null.");
				}

				_DataBuffers = value;
			}
		}

		/// <summary>
		/// The single sequence number
		/// </summary>
		public long SequenceNumber
		{
			get
			{
				var sequenceNumbers = SequenceNumbers;
				if (sequenceNumbers == null)
				{
					// -1 marks that no sequence numbers have been set.
					return -1;
				}
				return sequenceNumbers[0];
			}
			set
			{
				// Always stores a one-element array, replacing any existing list of sequence
				// numbers.
				SequenceNumbers = new long[] { value };
			}
		}

		/// <summary>
		/// The last sequence number
		/// </summary>
		public long LastSequenceNumber
		{
			get
			{
				var sequenceNumbers = SequenceNumbers;
				if (sequenceNumbers == null)
				{
					return -1;
				}
				// For a one-element array this is the same value as SequenceNumber.
				return sequenceNumbers[sequenceNumbers.Length - 1];
			}
		}

		/// <summary>
		/// The individual sequence numbers.
		/// </summary>
		public long[] SequenceNumbers { get; set; }

		/// <summary>
		/// The single RTP sequence number.
		/// </summary>
		public int RtpSequenceNumber
		{
			get
			{
				var rtpSequenceNumbers = RtpSequenceNumbers;
				if (rtpSequenceNumbers == null)
				{
					return -1;
				}
				return rtpSequenceNumbers[0];
			}
		}

		/// <summary>
		/// The individual RTP sequence numbers.
		/// </summary>
		public int[] RtpSequenceNumbers
		{
			get
			{
				var rtpHeaders = RtpHeaders;
				if (rtpHeaders == null)
				{
					return null;
				}

				// A new array is built on each read, so changing the result does not touch the
				// headers. Null header slots map to -1, e.g. headers numbered 100, null and 102
				// give 100, -1, 102.
				var rtpSequenceNumbers = new int[rtpHeaders.Length];
				for (var i = 0; i < rtpSequenceNumbers.Length; i++)
				{
					if (rtpHeaders[i] == null)
					{
						rtpSequenceNumbers[i] = -1;
					}
					else
					{
						rtpSequenceNumbers[i] = rtpHeaders[i].SequenceNumber;
					}
				}
				return rtpSequenceNumbers;
			}
		}

		/// <summary>
		/// The buffer format.
		/// </summary>
		public TFormat Format
		{
			get
			{
				return _Format;
			}
			set
			{
				if (value == null)
				{
					throw new Exception("Format cannot be null.");
				}

				_Format = value;
			}
		}

		/// <summary>
		/// Whether or not the buffer was recovered using the payload-specific forward error correction (FEC) mechanism.
		/// </summary>
		public bool RecoveredByFec { get; set; }

		/// <summary>
		/// Initialize the instance.
		/// </summary>
		protected MediaBuffer()
		{
		}

		/// <summary>
		/// Initialize the instance.
		/// </summary>
		/// <param name="dataBuffer">The data buffer.</param>
		/// <param name="format">The buffer format.</param>
		protected MediaBuffer(DataBuffer dataBuffer, TFormat format)
		{
			DataBuffer = dataBuffer;
			Format = format;
		}

		/// <summary>
		/// Initialize the instance.
		/// </summary>
		/// <param name="dataBuffers">The data buffers.</param>
		/// <param name="format">The buffer format.</param>
		protected MediaBuffer(DataBuffer[] dataBuffers, TFormat format)
		{
			DataBuffers = dataBuffers;
			Format = format;
		}

		/// <summary>
		/// Clone the buffer.
		/// </summary>
		/// <returns>The cloned buffer.</returns>
		public virtual TBuffer Clone()
		{
			// CreateInstance yields an empty instance of the concrete type, which the following
			// lines fill.
			var buffer = CreateInstance();
			// The clone is given this instance's own data buffer array, so keeping or freeing
			// either buffer acts on the same data buffers.
			buffer.DataBuffers = DataBuffers;
			buffer.SequenceNumbers = Utility.CloneLongArray(SequenceNumbers);
			if (RtpHeaders != null)
			{
				buffer.RtpHeaders = new RtpPacketHeader[RtpHeaders.Length];
				for (var i = 0; i < buffer.RtpHeaders.Length; i++)
				{
					if (RtpHeaders[i] != null)
					{
						// Null header slots stay null in the clone.
						buffer.RtpHeaders[i] = RtpHeaders[i].Clone();
					}
				}
			}
			// Format must be set before cloning; a null format can be neither cloned nor assigned.
			buffer.Format = Format.Clone();
			return buffer;
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			return Format.ToString();
		}

		/// <summary>
		/// Keeps the current buffer.
		/// </summary>
		public TBuffer Keep()
		{
			foreach (var dataBuffer in DataBuffers)
			{
				dataBuffer.Keep();
			}
			// The cast holds only when the concrete class passes its own type as TBuffer.
			return (TBuffer)this;
		}

		/// <summary>
		/// Tries to keep the current buffer.
		/// </summary>
		/// <returns>True if successful; otherwise, false</returns>
		public bool TryKeep()
		{
			try
			{
				// Any exception yields false, and data buffers kept before the exception stay
				// kept.
				foreach (var dataBuffer in DataBuffers)
				{
					dataBuffer.Keep();
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Frees the current buffer.
		/// </summary>
		public TBuffer Free()
		{
			foreach (var dataBuffer in DataBuffers)
			{
				// For a clone these are the same data buffer objects as the original's.
				dataBuffer.Free();
			}
			return (TBuffer)this;
		}
	}
}
