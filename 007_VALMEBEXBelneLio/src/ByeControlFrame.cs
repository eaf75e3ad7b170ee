using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A container for a Bye packet.
	/// </summary>
	public class ByeControlFrame : MediaControlFrame
	{
		/// <summary>
		/// Gets the registered payload type.
		/// </summary>
		/// <value>The registered payload type.</value>
		public static int RegisteredPayloadType
		{
			// 203 is the RTCP BYE packet type; it is written to PayloadType by every constructor
			// except the one that wraps an existing buffer.
			get { return 203; }
		}

		/// <summary>
		/// Gets the fixed payload header length.
		/// </summary>
		/// <value>The fixed payload header length.</value>
		public static int FixedPayloadHeaderLength
		{
			get { return 0; }
		}

		/// <summary>
		/// Gets the reason for leaving payload header length.
		/// </summary>
		/// <value>The reason for leaving payload header length.</value>
		public static int FixedReasonForLeavingPayloadHeaderLength
		{
			// The reason for leaving is preceded by a single byte that holds its length.
			get { return 1; }
		}

		/// <summary>
		/// Gets the number of sources.
		/// </summary>
		/// <value>The number of sources.</value>
		public int SourceCount
		{
			get { return Byte1Last5Bits; }
			private set { Byte1Last5Bits = value; }
		}

		/// <summary>
		/// Gets the sources payload offset.
		/// </summary>
		/// <value>The sources payload offset.</value>
		public int SourcesPayloadOffset
		{
			get { return FixedHeaderLength; }
		}

		/// <summary>
		/// Gets the sources length.
		/// </summary>
		/// <value>The sources length.</value>
		public int SourcesLength
		{
			// Each source takes 4 bytes, so 3 sources take 12 bytes.
			get { return SourceCount * 4; }
		}

		/// <summary>
		/// Gets/sets the array of synchronization source to be included in the packet.
		/// </summary>
		/// <value>The array of sources.</value>
		public long[] Sources
		{
			get
			{
				var offset = SourcesPayloadOffset;
				var sources = new long[SourceCount];
				for (int i = 0; i < sources.Length; i++)
				{
					long source;
					// If the buffer holds fewer sources than SourceCount claims, null is returned
					// rather than a partial array.
					if (DataBuffer.TryRead32(offset, out source))
					{
						offset += 4;
						sources[i] = source;
					}
					else
					{
						return null;
					}
				}
				return sources;
			}
			set
			{
				// A null value is treated as an empty list, so the count is set to 0.
				if (value == null)
				{
					value = new long[0];
				}

				var sourceCount = 0;
				var offset = SourcesPayloadOffset;
				for (int i = 0; i < value.Length; i++)
				{
					// If a write fails, the setter returns before SourceCount is updated, so the
					// count keeps its old value.
					if (DataBuffer.Write32(value[i], offset))
					{
						offset += 4;
						sourceCount++;
					}
					else
					{
						Log.Error("Could not write source to buffer.");
						return;
					}
				}

				// The count is set only after every source has been written.
				SourceCount = sourceCount;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the packet has a reason for leaving.
		/// </summary>
		/// <value>True if the packet has a reason for leaving; otherwise, false.</value>
		public bool Reason
		{
			// A reason exists only when bytes remain after the source list. For example, with 2
			// sources the reason starts 8 bytes after the header, so a buffer that ends there has
			// no reason.
			get { return ReasonForLeavingOffset < DataBuffer.Length; }
		}

		/// <summary>
		/// Gets the reason for leaving offset.
		/// </summary>
		/// <value>The reason for leaving offset.</value>
		public int ReasonForLeavingOffset
		{
			// The reason comes right after the header and 4 bytes per source, so this offset
			// changes whenever SourceCount changes.
			get { return SourcesPayloadOffset + SourcesLength; }
		}

		/// <summary>
		/// Gets/sets the length of the reason for leaving.
		/// </summary>
		/// <value>The length of the reason for leaving.</value>
		public int ReasonForLeavingLength
		{
			// The value is the reason's byte count, not counting the length byte itself; it is 0
			// when there is no reason.
			get { return !Reason ? 0 : DataBuffer.Read8(ReasonForLeavingOffset); }
			private set { DataBuffer.Write8(value, ReasonForLeavingOffset); }
		}

		/// <summary>
		/// Gets/sets the databuffer containing the reason for leaving.
		/// </summary>
		/// <value>The reason for leaving payload.</value>
		public DataBuffer ReasonForLeavingPayload
		{
			// The subset skips the one-byte length prefix.
			get { return !Reason ? null : DataBuffer.Subset(ReasonForLeavingOffset + FixedReasonForLeavingPayloadHeaderLength, ReasonForLeavingLength); }
			private set
			{
				DataBuffer.Write(value, ReasonForLeavingOffset + FixedReasonForLeavingPayloadHeaderLength);
				ReasonForLeavingLength = value.Length;
			}
		}

		/// <summary>
		/// Gets the reason for leaving.
		/// </summary>
		/// <value>The reason for leaving.</value>
		public string ReasonForLeaving
		{
			// The reason is decoded as UTF-8; the result is null when no reason is present.
			get { return !Reason ? null : Utf8.Decode(ReasonForLeavingPayload.ToArray()); }
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
        /// </summary>
        public ByeControlFrame() : base(DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength))
		{
			// A default frame has no sources and no reason, so its payload length is 0.
			PayloadLengthWithPadding = FixedPayloadHeaderLength;
			PayloadType = RegisteredPayloadType;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <exception cref="System.Exception">Thrown when the DataBuffer does not meet length requirements.</exception>
		public ByeControlFrame(DataBuffer buffer) : base(buffer)
		{
			// Shorter buffers are rejected here, before any header field is read.
			if (buffer.Length < FixedHeaderLength + FixedPayloadHeaderLength)
			{
				throw new Exception("ByeControlFrame requires a Databuffer of minimum length " + (FixedHeaderLength + FixedPayloadHeaderLength));
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
		/// </summary>
		/// <param name="synchronizationSource">The synchronization source.</param>
		public ByeControlFrame(long synchronizationSource)
            : this(new long[] { synchronizationSource })
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
        /// </summary>
        /// <param name="synchronizationSources">The synchronization sources.</param>
        public ByeControlFrame(long[] synchronizationSources)
            : this(synchronizationSources, new long[0])
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
        /// </summary>
        /// <param name="synchronizationSources">The synchronization sources.</param>
        /// <param name="contributingSources">The contributing sources.</param>
        public ByeControlFrame(long[] synchronizationSources, long[] contributingSources)
            : this(synchronizationSources, contributingSources, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="reasonForLeaving">The reason for leaving.</param>
        public ByeControlFrame(long synchronizationSource, string reasonForLeaving)
            : this(new long[] { synchronizationSource }, reasonForLeaving)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
        /// </summary>
        /// <param name="synchronizationSources">The synchronization sources.</param>
        /// <param name="reasonForLeaving">The reason for leaving.</param>
        public ByeControlFrame(long[] synchronizationSources, string reasonForLeaving)
            : this(synchronizationSources, new long[0], reasonForLeaving)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ByeControlFrame"/> class.
        /// </summary>
        /// <param name="synchronizationSources">The synchronization sources.</param>
        /// <param name="contributingSources">The contributing sources.</param>
        /// <param name="reasonForLeaving">The reason for leaving.</param>
        public ByeControlFrame(long[] synchronizationSources, long[] contributingSources, string reasonForLeaving)
        {
            // Null source arrays are treated as empty.
            if (synchronizationSources == null)
            {
                synchronizationSources = new long[0];
            }
            if (contributingSources == null)
            {
                contributingSources = new long[0];
            }

            var synchronizationSourcesLength = synchronizationSources.Length;
            var contributingSourcesLength = contributingSources.Length;

            var reasonForLeavingLength = 0;
            byte[] reasonForLeavingBytes = null;
            if(reasonForLeaving != null)
            {
                reasonForLeavingBytes = Utf8.Encode(reasonForLeaving);
                // The length includes the one-byte prefix, so "bye" (3 bytes) gives 4. An empty
                // string gives 1, which still adds a length byte of 0.
                reasonForLeavingLength = reasonForLeavingBytes.Length + FixedReasonForLeavingPayloadHeaderLength;
            }

            // The buffer is sized exactly. For example, 1 synchronization source, 1 contributing
            // source and "bye" need the header plus 8 plus 4 bytes.
            DataBuffer = DataBuffer.Allocate(FixedHeaderLength + (synchronizationSourcesLength + contributingSourcesLength) * 4 + reasonForLeavingLength);
            PayloadLengthWithPadding = FixedPayloadHeaderLength + (synchronizationSourcesLength + contributingSourcesLength) * 4 + reasonForLeavingLength;
            PayloadType = RegisteredPayloadType;

            int index = 0;
            // Synchronization sources go first, followed by contributing sources, in a single
            // list.
            var allSources = new long[synchronizationSourcesLength + contributingSourcesLength];
            for (var i = 0; i < synchronizationSources.Length; i++)
            {
                allSources[index++] = synchronizationSources[i];
            }
            for (var i = 0; i < contributingSources.Length; i++)
            {
                allSources[index++] = contributingSources[i];
            }
            // This must run before the Reason check, because the reason offset depends on the
            // SourceCount this setter stores.
            Sources = allSources;

            // Reason is true only when room was allocated for a reason, that is, when
            // reasonForLeaving was not null.
            if(Reason)
            {
                ReasonForLeavingPayload = DataBuffer.Wrap(reasonForLeavingBytes);
            }
        }
	}
}
