namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a full intra request (FIR) control frame.
	/// </summary>
	public class FirControlFrame : PayloadSpecificControlFrame {
		/// <summary>
		/// The feedback message type value registered for FIR.
		/// </summary>
		/// <remarks>
		/// Applies to packetization mode \ref packetization_mode_1.
		/// </remarks>
		/// @rtp_hide_start
		/// See `draft-ietf-avtext-rtcp-feedback-19` section 5.
		/// @rtp_hide_end
		public static int RegisteredFeedbackMessageType {
			get { return 4; }
		}

		private FirEntry[] _Entries;

		/// <summary>
		/// Gets and sets the first entry.
		/// </summary>
		public FirEntry Entry {
			get { return Utility.FirstOrDefault<FirEntry>(Entries); }
			// Assigning an entry replaces the whole list with that one entry, and null empties it.
			set { Entries = value == null ? null : new FirEntry[] { value }; }
		}

		/// <summary>
		/// Gets and sets the entries.
		/// </summary>
		public FirEntry[] Entries {
			// Never returns null; an unset or null-assigned list reads as an empty array.
			get { return _Entries == null ? new FirEntry[0] : _Entries; }
			set {
				if (value == null) {
					value = new FirEntry[0];
				}
				_Entries = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the FirControlFrame class given a DataBuffer.
		/// </summary>
		/// <param name="buffer">A DataBuffer.</param>
		public FirControlFrame(DataBuffer buffer)
			: base(FirControlFrame.RegisteredFeedbackMessageType, buffer) {
			// parse entries
			var entryCount = FeedbackControlInformation.Length / FirEntry.FixedPayloadLength;
			// Entry count floors the feedback control information length by the 8-byte entry size.
			// A 20-byte section gives 2 entries, and the trailing 4 bytes are not read.
			Entries = new FirEntry[entryCount];
			var index = MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;
			for (var entryIndex = 0; entryIndex < entryCount; entryIndex++) {
				Entries[entryIndex] = new FirEntry(buffer.Subset(index, FirEntry.FixedPayloadLength));
				index += FirEntry.FixedPayloadLength;
			}
		}

		/// <summary>
		/// Initializes a new instance of the FirControlFrame class given a sequence number.
		/// </summary>
		/// <param name="sequenceNumber">A sequence number.</param>
		public FirControlFrame(int sequenceNumber)
			: this(new FirEntry(sequenceNumber)) {
		}

		/// <summary>
		/// Initializes a new instance of the FirControlFrame class given a FIR entry.
		/// </summary>
		/// <param name="entry">A FIR entry.</param>
		public FirControlFrame(FirEntry entry)
			: this(entry == null ? null : new FirEntry[] { entry }) {
		}

		/// <summary>
		/// entries must not be null, because its Length sizes the buffer before the body runs.
		/// </summary>
		public FirControlFrame(FirEntry[] entries)
			: base(FirControlFrame.RegisteredFeedbackMessageType, DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + entries.Length * FirEntry.FixedPayloadLength)) {
			Entries = new FirEntry[entries.Length];
			var index = 0;
			var length = 0;
			for (int i = 0; i < entries.Length; i++) {
				// The write offset advances by each source buffer's length, so it lines up with
				// the allocation only when every entry is exactly FixedPayloadLength bytes.
				length = entries[i].DataBuffer.Length;
				// write entry
				Entries[i] = new FirEntry(FeedbackControlInformation.Subset(index, length));
				// The caller's entry bytes are copied into this frame's own slice. Entries holds
				// the new wrapper, not the caller's object.
				Entries[i].DataBuffer.Write(entries[i].DataBuffer, 0);
				index += length;
			}
		}
	}
}
