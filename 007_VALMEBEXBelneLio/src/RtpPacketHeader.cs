/*
 * Holds RTP header fields as plain properties, detached from any buffer, so a header can be built
 * by hand, cloned, written at any offset with WriteTo, or parsed with ReadFrom. ReadFrom checks
 * the buffer length before each variable-length part and returns null on short or inconsistent
 * input. WriteTo writes the properties as they stand and throws only when the contributing source
 * array disagrees with its count. The Extension flag follows HeaderExtension: assigning an
 * extension object sets it, and assigning null clears it.
 */
using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents an RTP frame header. For more info, see <see href="https://tools.ietf.org/html/rfc3550#section-5.1"/>.
	/// </summary>
	public class RtpPacketHeader {
		private IRtpHeaderExtension _HeaderExtension;

		public static int FixedHeaderLength {
			get { return 12; }
		}

		public int Version { get; set; }

		public bool Padding { get; set; }

		public int PaddingLength { get; private set; }

		public bool Extension { get; private set; }

		public int ContributingSourceCount { get; set; }

		public bool Marker { get; set; }

		public int PayloadType { get; set; }

		public int SequenceNumber { get; set; }

		public long Timestamp { get; set; }

		public long SynchronizationSource { get; set; }

		public long[] ContributingSources { get; set; }

		public IRtpHeaderExtension HeaderExtension {
			get { return _HeaderExtension; }
			set {
				if (value == null) {
					Extension = false;
					_HeaderExtension = null;
				} else {
					_HeaderExtension = value;
					Extension = true;
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RtpPacketHeader"/> class.
		/// </summary>
		public RtpPacketHeader() {
			Version = 2;
			// -1 marks these fields as not yet assigned; WriteTo writes them unchanged if they are
			// never set.
			PayloadType = -1;
			SequenceNumber = -1;
			Timestamp = -1;
			SynchronizationSource = -1;
		}

		/// <summary>
		/// HeaderExtension.Length is treated as a count of 32-bit words, the same value WriteTo
		/// puts in the extension length field. For example, 2 contributing sources and an extension
		/// of length 1 give 12 + 8 + (4 + 4) = 28 bytes.
		/// </summary>
		public int CalculateHeaderLength() {
			// fixed length
			int headerLength = FixedHeaderLength;

			// contributing sources
			headerLength += ContributingSourceCount * 4;

			// extension
			if (Extension) {
				// total header_length * 4 + 4 byte header
				headerLength += (HeaderExtension.Length * 4) + 4;
			}

			return headerLength;
		}

		public RtpPacketHeader Clone() {
			// HeaderExtension is assigned after Extension, so its setter leaves the flag matching
			// whether an extension object exists. The extension object and the ContributingSources
			// array are shared by reference with the original, not copied.
			return new RtpPacketHeader {
				Version = Version,
				Marker = Marker,
				Padding = Padding,
				Extension = Extension,
				HeaderExtension = HeaderExtension,
				ContributingSourceCount = ContributingSourceCount,
				PayloadType = PayloadType,
				SequenceNumber = SequenceNumber,
				Timestamp = Timestamp,
				SynchronizationSource = SynchronizationSource,
				ContributingSources = ContributingSources
			};
		}

		public void WriteTo(DataBuffer buffer, int offset) {
			// write fixed header
			buffer.Write2(Version, offset, 0);
			buffer.Write1(Padding, offset, 2);
			buffer.Write1(Extension, offset, 3);
			buffer.Write4(ContributingSourceCount, offset, 4);
			buffer.Write1(Marker, offset + 1, 0);
			buffer.Write7(PayloadType, offset + 1, 1);
			buffer.Write16(SequenceNumber, offset + 2);
			buffer.Write32(Timestamp, offset + 4);
			buffer.Write32(SynchronizationSource, offset + 8);

			// write contributing sources
			if (ContributingSourceCount > 0) {
				// A null array or one whose length differs from ContributingSourceCount throws,
				// rather than writing a partial list.
				if (ContributingSources == null || ContributingSourceCount != ContributingSources.Length) {
					throw new Exception("Contributing sources count has a non-zero value but the contributing sources array is null or contains an invalid count.");
				}
				for (int i = 0; i < ContributingSourceCount; i++) {
					buffer.Write32(ContributingSources[i], offset + 12 + (i * 4));
				}
			}

			// write header extension
			if (Extension) {
				// The extension block starts right after the fixed header and the contributing
				// source list. It holds two raw id bytes, then the 16-bit length, then the body at
				// +4.
				int headerExtensionOffset = offset + FixedHeaderLength + (ContributingSourceCount * 4);
				// offset is relative to the buffer's view, so raw writes to Data must add
				// buffer.Index.
				buffer.Data[buffer.Index + headerExtensionOffset] = HeaderExtension.Id[0];
				buffer.Data[buffer.Index + headerExtensionOffset + 1] = HeaderExtension.Id[1];
				buffer.Write16(HeaderExtension.Length, headerExtensionOffset + 2);
				HeaderExtension.FillBuffer(buffer, headerExtensionOffset + 4);
			}
		}

		/// <summary>
		/// Creates and fills an RTP header object from the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>A filled RTP header object, or null if the buffer is not valid.</returns>
		public static RtpPacketHeader ReadFrom(DataBuffer buffer) {
			if (buffer.Length < FixedHeaderLength) {
				return null;
			}

			// verify header
			var header = new RtpPacketHeader();
			header.Version = buffer.Read2(0, 0);
			header.Padding = buffer.Read1(0, 2);
			header.Extension = buffer.Read1(0, 3);
			header.ContributingSourceCount = buffer.Read4(0, 4);
			// This is the length before any extension; a count of 3 needs at least 24 bytes.
			int headerLength = FixedHeaderLength + (header.ContributingSourceCount * 4);
			if (buffer.Length < headerLength) {
				return null;
			}
			header.Marker = buffer.Read1(1, 0);
			header.PayloadType = buffer.Read7(1, 1);
			header.SequenceNumber = buffer.Read16(2);
			header.Timestamp = buffer.Read32(4);
			header.SynchronizationSource = buffer.Read32(8);
			if (header.ContributingSourceCount > 0) {
				header.ContributingSources = new long[header.ContributingSourceCount];
				for (int i = 0; i < header.ContributingSourceCount; i++) {
					header.ContributingSources[i] = buffer.Read32(12 + (i * 4));
				}
			}
			if (header.Padding) {
				// The last byte of the buffer holds the padding byte count.
				header.PaddingLength = buffer.Read8(buffer.Length - 1);
			}
			if (header.Extension) {
				// need to be able to read the 4 byte extension header
				if (buffer.Length < (headerLength + 4)) {
					return null;
				}
				// The length field counts 32-bit words. A value of 2 means 8 bytes of body, so the
				// buffer must hold headerLength + 4 + 8.
				int extensionLength = buffer.Read16(headerLength + 2) * 4;
				if (buffer.Length < (headerLength + 4 + extensionLength)) {
					return null;
				}
				header.HeaderExtension = new Rtp.RawHeaderExtension(new byte[] {
					buffer.Data[buffer.Index + headerLength],
					buffer.Data[buffer.Index + headerLength + 1]
				}, buffer.Subset(headerLength + 4, extensionLength).ToArray());
				// headerLength now includes the extension, so the padding check below measures
				// only the bytes left after the full header.
				headerLength += 4 + extensionLength;
			}
			// Padding cannot exceed those bytes. A 20-byte buffer with a 12-byte header allows up
			// to 8, so a padding count of 9 returns null.
			if (header.PaddingLength > buffer.Length - headerLength) {
				return null;
			}
			return header;
		}
	}
}
