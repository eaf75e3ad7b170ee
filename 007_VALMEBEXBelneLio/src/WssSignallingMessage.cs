/*
 * Packet carrying a Message as UTF-8 JSON, with a 24-bit payload length at offset 2 and the
 * payload from offset 5, after the header. The constructor serializes the message, sizes the
 * buffer as the JSON length plus 5, and writes the header and payload. ParseBuffer wraps received
 * bytes, and the Message property decodes and parses the payload again on each access.
 */
namespace VALMEBEX.BelneLio {
	using System;

	class WssSignallingMessage : WssPacket {
		static readonly int BufferOverheadNominal = 5;
		/// <summary>
		/// The length takes bytes 2 to 4, so the payload starts at 5. Example: a 100-byte payload
		/// gives a 105-byte buffer.
		/// </summary>
		static readonly int PayloadLengthIndex = 2;
		static readonly int PayloadIndex = 5;

		public Message Message {
			get {
				var payload = Payload;
				// A null payload returns null before any UTF-8 decoding or JSON parsing.
				if (payload == null) {
					return null;
				}
				return Message.FromJson(Utf8.Decode(Payload));
			}
		}

		internal override DataBuffer Buffer {
			get { return base.Buffer; }
			set { base.Buffer = value; }
		}

		public DataBuffer InternalBuffer {
			get { return Buffer; }
		}

		private WssSignallingMessage(DataBuffer buffer) {
			Buffer = buffer;
		}

		public DataBuffer Payload {
			get {
				// The 24-bit length bounds the subset, so any bytes past the payload in the buffer
				// are not included.
				var length = Buffer.Read24(PayloadLengthIndex);
				return Buffer.Subset(PayloadIndex, length);
			}
			set {
				// Both writes use fixed offsets, so the buffer must already hold PayloadIndex plus
				// the value's length in bytes.
				Buffer.Write(value, PayloadIndex);
				Buffer.Write24(value.Length, PayloadLengthIndex);
			}
		}

		public byte[] PayloadBytes {
			set {
				Buffer.WriteBytes(value, PayloadIndex);
				Buffer.Write24(value.Length, PayloadLengthIndex);
			}
		}

		public WssSignallingMessage(Message message) : this(message, null) {}
		public WssSignallingMessage(Message message, Function1<int, DataBuffer> dataBufferGetter) {
			var payloadData = Utf8.Encode(message.ToJson());
			var bufferLength = payloadData.Length + BufferOverheadNominal;
			if (dataBufferGetter == null) {
				Buffer = DataBuffer.Allocate(bufferLength);
			}
			else {
				Buffer = dataBufferGetter(bufferLength);
				// TryKeep is called only on a buffer obtained from the getter, not on one
				// allocated here.
				Buffer.TryKeep();
			}
			Version = VERSION_0;
			PacketType = WssPacketType.SignallingMessage;
			// Writes the JSON bytes at offset 5 and their length at offset 2, which exactly fills
			// the buffer sized above.
			PayloadBytes = payloadData;
		}

		public static WssSignallingMessage ParseBuffer(DataBuffer buffer) {
			return new WssSignallingMessage(buffer);
		}
	}
}
