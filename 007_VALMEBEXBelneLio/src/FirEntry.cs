using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a full intra request (FIR) entry.
	/// </summary>
	/// <remarks>
	/// The FirEntry is a fixed sized data structure that is serialized into a byte array.
	///
	/// @toc_entry group="RTP Control Frames" caption="The FirEntry" alt="FirEntry"
	///
	///\rtp\-5\-headerext_hide
	///
	/// @image html doc-fir-entry.svg
	/// @image latex doc-fir-entry.pdf
	///
	/// \li Synchronization Source (32 bits) - \copydoc Entry::SynchronizationSource
	/// \li Sequence Number (8 bits) - \copydoc SequenceNumber
	///
	/// @toc
	/// - @subpage pagePacketizationExtensions
	///   - @subpage pageFirEntry
	/// - @subpage pageRtcpFeedbacks
	///   - @subpage pageFirFeedbackMessageType
	/// - @subpage pageRtcpInterpretations
	///   - @subpage pageFirInterpretation
	/// @toc_end
	/// </remarks>
	public class FirEntry : ControlFrameEntry {
		/// <summary>
		/// The fixed length of the payload of a FirEntry in bytes.
		/// </summary>
		public static int FixedPayloadLength {
			// Only the first five bytes are read or written here: the synchronization source at
			// bytes 0-3 and the sequence number at byte 4.
			get { return 8; }
		}

		/// <summary>
		/// The underlying data as a managed pointer.
		/// </summary>
		public DataBuffer DataBuffer { get; set; }

		/// @copydoc Entry::SynchronizationSource
		public override long SynchronizationSource {
			get { return DataBuffer.Read32(0); }
			set { DataBuffer.Write32(value, 0); }
		}

		/// <summary>
		/// The sequence number.
		/// </summary>
		/// <remarks>
		/// Value is wrapped between 0 and 255 inclusive.
		/// </remarks>
		public int SequenceNumber {
			get { return DataBuffer.Read8(4); }
			// Values wrap at 256, so 257 stores 1 and 256 stores 0.
			set { DataBuffer.Write8(value % 256, 4); }
		}

		/// <summary>
		/// Initializes a new instance of the FirEntry class given a DataBuffer.
		/// </summary>
		/// <param name="dataBuffer">A DataBuffer.</param>
		/// <exception cref="System.Exception">If provided DataBuffer is too small.</exception>
		public FirEntry(DataBuffer dataBuffer) {
			if (dataBuffer == null) {
				throw new Exception("Data buffer for FIR entry cannot be null.");
			}
			// Buffers longer than 8 bytes are accepted, and only the leading bytes are used.
			if (dataBuffer.Length < FixedPayloadLength) {
				throw new Exception(string.Format("Data buffer for FIR entry must be at least {0} bytes.", FixedPayloadLength));
			}
			DataBuffer = dataBuffer;
		}

		/// <summary>
		/// Initializes a new instance of the FirEntry class given a sequence number.
		/// </summary>
		/// <param name="sequenceNumber">A sequence number.</param>
		public FirEntry(int sequenceNumber)
			: this(DataBuffer.Allocate(FixedPayloadLength)) {
			SequenceNumber = sequenceNumber;
		}

		/// <summary>
		/// Gets the delta between a sequence number and the last sequence number.
		/// </summary>
		/// <param name="sequenceNumber">A sequence number.</param>
		/// <param name="lastSequenceNumber">A sequence number.</param>
		/// <returns>The sequence number delta.</returns>
		public static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber) {
			// calculate delta
			var delta = sequenceNumber - lastSequenceNumber;

			// make sure it is within range
			if (delta < -128) {
				delta += 256;
			}
			else if (delta > 128) {
				// Folds the raw difference into -128..128 for 8-bit counters. For 2 after 250 the
				// raw -248 becomes 8, and for 250 after 2 the raw 248 becomes -8. Both -128 and
				// 128 are kept as they are.
				delta -= 256;
			}

			// return delta
			return delta;
		}
	}
}
