/*
 * Packet reporting a connection's state. Byte 2 holds the state, byte 3 holds the UTF-8 length of
 * the connection id, and the id bytes start at offset 4, after the header bytes. The constructor
 * sizes the buffer as 4 plus the encoded id length and writes every field. ParseBuffer wraps
 * received bytes, and the properties decode them on each read.
 */
namespace VALMEBEX.BelneLio {
	using System;

	class WssConnectionStateUpdate : WssPacket {
		static readonly int BufferOverheadMinimal = 4;

		internal override DataBuffer Buffer {
			get { return base.Buffer; }
			set { base.Buffer = value; }
		}

		public ConnectionState State {
			// Read from byte 2 on every access and cast, so a parsed buffer can yield a value that
			// no ConnectionState member names.
			get { return (ConnectionState)Buffer.Read8(2); }
			set { Buffer.Write8((int)value, 2); }
		}

		public string ConnectionId {
			get {
				// The single length byte tells how many bytes after offset 4 make up the id.
				var length = Buffer.Read8(3);
				return Utf8.Decode(Buffer.Subset(4, length));
			}
			private set {
				var valueData = Utf8.Encode(value);
				var valueLength = valueData.Length;
				Buffer.Write8(valueLength, 3);
				Buffer.WriteBytes(valueData, 4);
			}
		}

		private WssConnectionStateUpdate(DataBuffer buffer) {
			Buffer = buffer;
		}

		public WssConnectionStateUpdate(string connectionId, ConnectionState state) : this(connectionId, state, null) {}
		public WssConnectionStateUpdate(string connectionId, ConnectionState state, Function1<int, DataBuffer> dataBufferGetter) {
			var connectionIdData = Utf8.Encode(connectionId);
			var connectionIdLength = connectionIdData.Length;
			// Example: an id of "abc" encodes to 3 bytes, so the buffer is 7 bytes long and the id
			// sits at offsets 4 to 6.
			var bufferLength = BufferOverheadMinimal + connectionIdLength;
			Buffer = dataBufferGetter == null ? DataBuffer.Allocate(bufferLength) : dataBufferGetter(bufferLength);
			Version = VERSION_0;
			PacketType = WssPacketType.ConnectionStateUpdate;
			// The stream id is always STREAM_ID_0 for this packet.
			StreamId = STREAM_ID_0;
			State = state;
			// Writes the id directly, with the same effect as the private ConnectionId setter: the
			// length goes in byte 3 and the bytes start at 4.
			Buffer.Write8(connectionIdLength, 3);
			Buffer.WriteBytes(connectionIdData, 4);
		}

		public static WssConnectionStateUpdate ParseBuffer(DataBuffer buffer) {
			return new WssConnectionStateUpdate(buffer);
		}
	}
}
