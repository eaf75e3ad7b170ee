namespace VALMEBEX.BelneLio.Rtp {
	internal class PacketPair {
		/// <summary>
		/// The parsed packet header.
		/// </summary>
		public RtpPacketHeader Header { get; private set; }

		/// <summary>
		/// The payload data of the packet.
		/// </summary>
		public DataBuffer Payload { get; private set; }

		/// <summary>
		/// Create a new packet pair instance.
		/// </summary>
		/// <param name="header">The header of the new packet pair.</param>
		/// <param name="payload">The payload of the new packet pair.</param>
		public PacketPair(RtpPacketHeader header, DataBuffer payload) {
			Header = header;
			Payload = payload;
		}

		/// <summary>
		/// Get the combined size of a packet pair.
		/// </summary>
		public int CombinedSize {
			get {
				// A null payload counts as zero bytes; the header length is recalculated on every
				// access rather than stored.
				return Header.CalculateHeaderLength() + (Payload == null ? 0 : Payload.Length);
			}
		}
	}
}
