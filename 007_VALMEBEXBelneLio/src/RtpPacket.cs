namespace VALMEBEX.BelneLio {
	using VALMEBEX.BelneLio.Rtp;
	using System;
	using System.Linq;

	/// <summary>
	/// Class that represents an RTP frame. For more info, see <see href="https://tools.ietf.org/html/rfc3550#section-5.1"/>.
	/// </summary>
	public class RtpPacket {

		/// <summary>
		/// These fields cache header values read lazily from Buffer. A value of -1, or a false
		/// ...Valid flag, means the value has not been read yet. Setters write through to Buffer
		/// only when the value differs from the cache.
		/// </summary>
		private int _Version = -1;
		private bool _Padding;
		private bool _PaddingValid;
		private int _PaddingLength = -1;
		private bool _Extension;
		private bool _ExtensionValid;
		private int _ContributingSourceCount = -1;
		private bool _Marker;
		private bool _MarkerValid;
		private int _PayloadType = -1;
		private int _SequenceNumber = -1;
		private long _Timestamp = -1;
		private long _SynchronizationSource = -1;
		private long[] _ContributingSources;
		private int _HeaderExtensionId = -1;
		private int _HeaderExtensionLength = -1;
		private DataBuffer _HeaderExtension;
		private DataBuffer _Header;
		private DataBuffer _Payload;

		/// <summary>
		/// This parses the whole extension block on each call. It returns -1 when there is no
		/// extension or no abs-send-time element.
		/// </summary>
		internal long ObtainAbsSendTime24(Rtp.HeaderExtensionRegistry registry) {
			if (HeaderExtension != null) {
				var parsed = Rtp.HeaderExtension.ParseBytes(HeaderExtension, registry);
				var absSentTime = parsed.AbsSendTime;
				if (absSentTime != null) {
					return absSentTime.AbsSendTime24;
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns -1 when there is no extension or no transport-wide sequence number element.
		/// </summary>
		internal int ObtainTransportWideSequenceNumber(Rtp.HeaderExtensionRegistry registry) {
			if (HeaderExtension != null) {
				var parsed = Rtp.HeaderExtension.ParseBytes(HeaderExtension, registry);
				var twcc = parsed.TransportWideCC;
				if (twcc != null) {
					return twcc.TransportWideSequenceNumber;
				}
			}

			return -1;
		}

		/// <summary>
		/// An existing extension keeps its form and its other elements. Without one, a
		/// one-byte-form block holding only this element is created. Assigning HeaderExtension
		/// resizes Buffer.
		/// </summary>
		internal void SetAbsSendTime(Rtp.HeaderExtensionRegistry registry, long ntpTimestamp) {
			var id = registry.RegisteredIdForRtpHeaderExtensionType(Rtp.HeaderExtensionType.AbsSendTime);

			Rtp.HeaderExtension extension = null;
			if (HeaderExtension != null) {
				extension = Rtp.HeaderExtension.ParseBytes(HeaderExtension, registry);
				extension.AbsSendTime = new Rtp.HeaderAbsSendTime(extension.Form, ntpTimestamp) {
					Id = id
				};
			} else {
				extension = new Rtp.HeaderExtension(Rtp.HeaderExtensionForm.OneByte, new Rtp.HeaderExtensionElement[] {
					new HeaderAbsSendTime(Rtp.HeaderExtensionForm.OneByte, ntpTimestamp) {
						Id = id
					}
				});
			}

			HeaderExtension = extension.GetData();
		}

		internal void RemoveAbsSendTime(Rtp.HeaderExtensionRegistry registry) {
			if (HeaderExtension != null) {
				var extension = Rtp.HeaderExtension.ParseBytes(HeaderExtension, registry);
				extension.AbsSendTime = null;

				// An empty block is dropped entirely, which also clears the extension bit.
				if (extension.ExtensionElementCount == 0) {
					HeaderExtension = null;
				} else {
					HeaderExtension = extension.GetData();
				}
			}
		}

		/// <summary>
		/// The RTP frame fixed header length.
		/// </summary>
		public static int FixedHeaderLength {
			get { return 12; }
		}

		/// <summary>
		/// The underlying data buffer.
		/// </summary>
		public DataBuffer Buffer { get; private set; }

		/// <summary>
		/// The RTP header version.
		/// </summary>
		public int Version {
			get {
				if (_Version == -1) {
					// The version is the top two bits of byte 0.
					_Version = Buffer.Read2(0, 0);
				}
				return _Version;
			}
			set {
				if (_Version != value) {
					Buffer.Write2(value, 0, 0);
					_Version = value;
				}
			}
		}

		/// <summary>
		/// True if the header padding bit is set.
		/// </summary>
		public bool Padding {
			get {
				if(!_PaddingValid) {
					_Padding = Buffer.Read1(0, 2);
					_PaddingValid = true;
				}
				return _Padding;
			}
			set {
				if (!_PaddingValid || _Padding != value) {
					Buffer.Write1(value, 0, 2);
					_Padding = value;
					_PaddingValid = true;
				}
			}
		}
		/// <summary>
		/// The header padding length.
		/// </summary>
		public int PaddingLength {
			get {
				if (_PaddingLength == -1) {
					// When the padding bit is set, the last byte of the packet holds the padding
					// count, which includes that byte itself.
					_PaddingLength = Padding ? Buffer.Read8(Buffer.Length - 1) : 0;
				}
				return _PaddingLength;
			}
			private set {
				if (_PaddingLength != value) {
					Padding = value > 0;
					for (int i = 0; i < value; i++) {
						// This writes zeros followed by the count in the last byte. A value of 3
						// gives 00 00 03.
						Buffer.Write8(i < value - 1 ? 0 : value, Buffer.Length - value + i);
					}
				}
			}
		}
		/// <summary>
		/// True if the header extension bit is set.
		/// </summary>
		public bool Extension {
			get {
				if (!_ExtensionValid) {
					_Extension = Buffer.Read1(0, 3);
					_ExtensionValid = true;
				}
				return _Extension;
			}
			private set {
				if (!_ExtensionValid || _Extension != value) {
					Buffer.Write1(value, 0, 3);
					_Extension = value;
					_ExtensionValid = true;
				}
			}
		}

		/// <summary>
		/// The contributing source count.
		/// </summary>
		public int ContributingSourceCount {
			get {
				if (_ContributingSourceCount == -1) {
					// The count is the low four bits of byte 0, so there are at most 15 CSRCs.
					_ContributingSourceCount = Buffer.Read4(0, 4);
				}
				return _ContributingSourceCount;
			}
			private set {
				if (_ContributingSourceCount != value) {
					Buffer.Write4(value, 0, 4);
					_ContributingSourceCount = value;
				}
			}
		}

		/// <summary>
		/// True if the header marker bit is set.
		/// </summary>
		public bool Marker {
			get {
				if (!_MarkerValid) {
					_Marker = Buffer.Read1(1, 0);
					_MarkerValid = true;
				}
				return _Marker;
			}
			set {
				if (!_MarkerValid || _Marker != value) {
					Buffer.Write1(value, 1, 0);
					_Marker = value;
					_MarkerValid = true;
				}
			}
		}

		/// <summary>
		/// The header payload type.
		/// </summary>
		public int PayloadType {
			get {
				if (_PayloadType == -1) {
					// The payload type is the low seven bits of byte 1, below the marker bit.
					_PayloadType = Buffer.Read7(1, 1);
				}
				return _PayloadType;
			}
			set {
				if (_PayloadType != value) {
					Buffer.Write7(value, 1, 1);
					_PayloadType = value;
				}
			}
		}

		/// <summary>
		/// The header sequence number.
		/// </summary>
		public int SequenceNumber {
			get {
				if (_SequenceNumber == -1) {
					_SequenceNumber = Buffer.Read16(2);
				}
				return _SequenceNumber;
			}
			set {
				if (_SequenceNumber != value) {
					Buffer.Write16(value, 2);
					_SequenceNumber = value;
				}
			}
		}

		/// <summary>
		/// The header timestamp.
		/// </summary>
		public long Timestamp {
			get {
				if (_Timestamp == -1) {
					_Timestamp = Buffer.Read32(4);
				}
				return _Timestamp;
			}
			set {
				if (_Timestamp != value) {
					Buffer.Write32(value, 4);
					_Timestamp = value;
				}
			}
		}

		/// <summary>
		/// The header synchronization source.
		/// </summary>
		public long SynchronizationSource {
			get {
				if (_SynchronizationSource == -1) {
					_SynchronizationSource = Buffer.Read32(8);
				}
				return _SynchronizationSource;
			}
			set {
				if (_SynchronizationSource != value) {
					Buffer.Write32(value, 8);
					_SynchronizationSource = value;
				}
			}
		}

		/// <summary>
		/// The contributing sources list offset into the buffer.
		/// </summary>
		public int ContributingSourcesOffset {
			get { return FixedHeaderLength; }
		}

		/// <summary>
		/// The contributing sources list length.
		/// </summary>
		public int ContributingSourcesLength {
			get { return ContributingSourceCount * 4; }
		}

		/// <summary>
		/// The contributing sources.
		/// </summary>
		public long[] ContributingSources {
			get {
				if (_ContributingSources == null) {
					int offset = ContributingSourcesOffset;
					var contributingSources = new long[ContributingSourceCount];
					for (int i = 0; i < ContributingSourceCount; i++) {
						long source = 0;
						// On a short buffer this returns null without caching, so the next access
						// reads the buffer again.
						if (Buffer.TryRead32(offset, out source)) {
							offset += 4;
							contributingSources[i] = source;
						} else {
							Log.Error("Could not read contributing source from buffer.");
							return null;
						}
					}
					_ContributingSources = contributingSources;
				}
				return _ContributingSources;
			}
			set {
				if (value == null) {
					// Null is treated as an empty list.
					value = new long[0];
				}

				// The arrays are compared by reference, so an array that was edited in place and
				// then reassigned is not rewritten.
				if (_ContributingSources != value) {
					// The buffer is resized first so the list fits between the fixed header and
					// the header extension, which moves along with it.
					ResizeForContributingSources(value.Length);

					int offset = ContributingSourcesOffset;
					for (int i = 0; i < value.Length; i++) {
						Buffer.Write32(value[i], offset);
						offset += 4;
					}
					_ContributingSources = value;
				}
			}
		}

		/// <summary>
		/// The header extension offset into the buffer.
		/// </summary>
		public int HeaderExtensionOffset {
			get { return ContributingSourcesOffset + ContributingSourcesLength; }
		}
		
		/// <summary>
		/// The header extension identifier.
		/// </summary>
		public int HeaderExtensionId {
			get {
				if (_HeaderExtensionId == -1) {
					_HeaderExtensionId = Extension ? Buffer.Read16(HeaderExtensionOffset) : 0;
				}
				return _HeaderExtensionId;
			}
			set {
				if (_HeaderExtensionId != value) {
					ResizeForHeaderExtension(true, HeaderExtensionLength, HeaderExtensionOffset);
					Buffer.Write16(value, HeaderExtensionOffset);
					_HeaderExtensionId = value;
				}
			}
		}
		
		/// <summary>
		/// The header extension length.
		/// </summary>
		public int HeaderExtensionLength {
			get {
				if (_HeaderExtensionLength == -1) {
					// The wire field counts 32-bit words, while this property holds bytes. A field
					// value of 2 gives 8.
					_HeaderExtensionLength = Extension ? Buffer.Read16(HeaderExtensionOffset + 2) * 4 : 0;
				}
				return _HeaderExtensionLength;
			}
			private set {
				if (_HeaderExtensionLength != value) {
					// Any value that is not a multiple of 4 loses its remainder here.
					Buffer.Write16(value / 4, HeaderExtensionOffset + 2);
					_HeaderExtensionLength = value;
				}
			}
		}

		/// <summary>
		/// The header extension data buffer.
		/// </summary>
		public DataBuffer HeaderExtension {
			get {
				if(_HeaderExtension == null) {
					// The subset covers the 4-byte extension header (profile id and length) plus
					// the data.
					_HeaderExtension = Extension ? Buffer.Subset(HeaderExtensionOffset, 4 + HeaderExtensionLength) : null;
				}
				return _HeaderExtension;
			}
			set {
				if (_HeaderExtension != value) {
					if (value == null) {
						ResizeForHeaderExtension(false, 0, HeaderExtensionOffset);
					} else {
						// value includes its own 4-byte header. Write copies that header over the
						// fields set during the resize.
						ResizeForHeaderExtension(true, value.Length - 4, HeaderExtensionOffset);
						Buffer.Write(value, HeaderExtensionOffset);
					}
					_HeaderExtension = value;
				}
			}
		}

		/// <summary>
		/// The total length of all variable length header fields.
		/// </summary>
		public int VariableHeaderLength {
			get { return ContributingSourcesLength + (Extension ? (4 + HeaderExtensionLength) : 0); }
		}

		/// <summary>
		/// The full header length.
		/// </summary>
		public int HeaderLength {
			get { return FixedHeaderLength + VariableHeaderLength; }
		}

		/// <summary>
		/// The header data buffer.
		/// </summary>
		public DataBuffer Header {
			get {
				// The header is sliced again whenever its length has changed, for example after a
				// CSRC or extension resize.
				if (_Header == null || _Header.Length != HeaderLength) {
					_Header = Buffer.Subset(0, HeaderLength);
				}
				return _Header;
			}
		}

		/// <summary>
		/// The payload offset into the buffer.
		/// </summary>
		public int PayloadOffset {
			get { return HeaderLength; }
		}

		/// <summary>
		/// The payload length.
		/// </summary>
		public int PayloadLength {
			get {
				if (Buffer == null) {
					return 0;
				}
				// Padding bytes at the end of the packet are not counted as payload.
				return Buffer.Length - HeaderLength - PaddingLength; 
			}
		}

		/// <summary>
		/// The payload data buffer.
		/// </summary>
		public DataBuffer Payload {
			get {
				if (_Payload == null || _Payload.Length != PayloadLength) {
					_Payload = Buffer.Subset(PayloadOffset, PayloadLength);
				}
				return _Payload;
			}
			set {
				// A payload longer than the whole packet replaces Buffer with a copy of the
				// payload, with the current header placed in front of it.
				if (value.Length > Buffer.Length) {
					var header = Header;
					Buffer = value.Clone();
					Buffer.Prepend(header);

				} else if (Buffer.Length == HeaderLength) {
					// Here the buffer holds only the header, so the payload is appended after it.
					Buffer.Append(value);

				} else {
					// resize the buffer if we need to
					if (HeaderLength + value.Length != Buffer.Length) {
						Buffer.Resize(HeaderLength + value.Length, HeaderLength);
					}

					// write new payload contents
					Buffer.Write(value, HeaderLength);
				}
				// Any previous padding has been overwritten or cut off, so the padding bit and the
				// cached length are cleared.
				Padding = false;
				_PaddingLength = 0;
				_Payload = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RtpPacket" /> class.
		/// </summary>
		public RtpPacket() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="RtpPacket" /> class.
		/// </summary>
		/// <param name="payload">
		/// A data buffer containing the payload data.
		/// </param>
		public RtpPacket(DataBuffer payload) {
			// The payload goes after a 12-byte fixed header. Only the version field is set, to 2.
			Buffer = DataBuffer.Allocate(payload.Length + FixedHeaderLength, false);
			Buffer.Write(payload, FixedHeaderLength);
			Version = 2;
		}

		private void ResizeForContributingSources(int newContributingSourceCount) {
			// The old count must be read before it is updated, because it sizes the bytes being
			// removed or added.
			int oldContributingSourceCount = ContributingSourceCount;

			int newContributingSourceLength = newContributingSourceCount * 4;
			int oldContributingSourceLength = oldContributingSourceCount * 4;

			// resize the underlying data buffer
			Buffer.Resize(Buffer.Length + newContributingSourceLength - oldContributingSourceLength, ContributingSourcesOffset);

			// update the count
			ContributingSourceCount = newContributingSourceCount;
		}

		/// <summary>
		/// The old extension state is read before Extension changes, because it sizes the region
		/// being replaced. A new extension takes 4 header bytes plus its data length.
		/// </summary>
		private void ResizeForHeaderExtension(bool newExtension, int newHeaderExtensionLength, int offset) {
			bool oldExtension = Extension;
			int oldHeaderExtensionLength = HeaderExtensionLength;

			int newHeaderExtensionBufferLength = newExtension ? 4 + newHeaderExtensionLength : 0;
			int oldHeaderExtensionBufferLength = oldExtension ? 4 + oldHeaderExtensionLength : 0;

			// resize the underlying data buffer
			Buffer.Resize(Buffer.Length + newHeaderExtensionBufferLength - oldHeaderExtensionBufferLength, offset);

			// set the extension flag
			Extension = newExtension;

			// set the header extension length field
			if (newExtension) {
				HeaderExtensionLength = newHeaderExtensionLength;
			}
		}

		private void ResizeForPayload(int newPayloadLength) {
			int oldPayloadLength = PayloadLength;

			// resize the underlying data buffer
			Buffer.Resize(PayloadOffset + newPayloadLength - oldPayloadLength);
		}

		/// <summary>
		/// Computes the difference between 16-bit sequence numbers across wraparound. Sequence 2
		/// after 65534 gives -65532 + 65536 = 4, and 65534 after 2 gives -4. A difference of
		/// exactly ±32768 is left as is.
		/// </summary>
		public static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber) {
			var delta = sequenceNumber - lastSequenceNumber;
            if (delta < -32768)
            {
                delta += 65536;
            }
            else if (delta > 32768)
            {
                delta -= 65536;
            }
			return delta;
		}

		/// <summary>
		/// Wraps a buffer to allow for RTP inspection.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>The wrapped RTP packet.</returns>
		public static RtpPacket Wrap(DataBuffer buffer) {
			// Returns null instead of throwing for anything that is not a well-formed RTP packet.
			if (buffer.Length < FixedHeaderLength) {
				return null;
			}
			var rtp = new RtpPacket() {
				Buffer = buffer
			};
			if(rtp.Version != 2) {
				return null;
			}
            // With the marker bit set, payload types 72–85 make byte 1 equal 200–213, which
            // overlaps RTCP packet types (a sender report is 200). Such packets are therefore not
            // taken as RTP.
            if (rtp.PayloadType >= 72 && rtp.PayloadType <= 85) {
                return null;
            }
			// This is checked before the extension length is read, so that length field lies
			// inside the buffer.
			if (FixedHeaderLength + rtp.ContributingSourcesLength + (rtp.Extension ? 4 : 0) > buffer.Length) {
				return null;
			}
			if (rtp.HeaderExtensionLength > buffer.Length) {
				return null;
			}
            if (rtp.HeaderLength > buffer.Length) {
				return null;
			}
			// The padding must fit within the bytes that follow the header.
			if (rtp.PaddingLength > buffer.Length - rtp.HeaderLength) {
				return null;
			}
			return rtp;
		}
	}
}
