/*
 * A fixed two-byte packet that carries nothing beyond the Version, PacketType and StreamId values
 * written into it. The public constructors allocate the buffer, either fresh or through the
 * supplied getter, and fill those fields. ParseBuffer wraps an existing buffer without reading or
 * checking it.
 */
namespace VALMEBEX.BelneLio {
	using System;

	class WssChangeMediaParametersResponse : WssPacket {
		static readonly int BufferOverhead = 2;

		internal override DataBuffer Buffer {
			get { return base.Buffer; }
			set { base.Buffer = value; }
		}

		public WssChangeMediaParametersResponse(int streamId) : this(streamId, null) {}
		public WssChangeMediaParametersResponse(int streamId, Function1<int, DataBuffer> dataBufferGetter) {
			// The getter lets the caller provide the buffer of the requested length instead of a
			// new allocation.
			Buffer = dataBufferGetter == null ? DataBuffer.Allocate(BufferOverhead) : dataBufferGetter(BufferOverhead);
			Version = VERSION_0;
			PacketType = WssPacketType.ChangeMediaParametersResponse;
			StreamId = streamId;
		}

		private WssChangeMediaParametersResponse(DataBuffer buffer) {
			Buffer = buffer;
		}

		public static WssChangeMediaParametersResponse ParseBuffer(DataBuffer buffer) {
			return new WssChangeMediaParametersResponse(buffer);
		}
	}
}
