namespace VALMEBEX.BelneLio.Rtp {

	/// <summary>
	/// The SDES RtpStreamId header.
	/// </summary>
	internal class HeaderSdesRtpStreamId : HeaderTextDescription {

		/// <summary>
		/// The extension URI for the RTP stream id; it identifies this header type when local
		/// extension ids are negotiated.
		/// </summary>
		internal const string FormalName = "urn:ietf:params:rtp-hdrext:sdes:rtp-stream-id";

		/// <summary>
		/// Initializes a new instance of the <see cref="HeaderSdesRtpStreamId" /> class.
		/// </summary>
		/// <param name="form">The form.</param>
		/// <param name="text">The text.</param>
		public HeaderSdesRtpStreamId(HeaderExtensionForm form, string text) : base(HeaderExtensionType.SdesRtpStreamId, form, text) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="HeaderSdesRtpStreamId" /> class.
		/// </summary>
		/// <param name="form">The form.</param>
		/// <param name="id">The identifier.</param>
		/// <param name="textUtf8">The text utf8.</param>
		public HeaderSdesRtpStreamId(HeaderExtensionForm form, int id, byte[] textUtf8) : base(HeaderExtensionType.SdesRtpStreamId, form, id, textUtf8) {}

		/// <summary>
		/// Parses a header from a byte array.
		/// </summary>
		/// <param name="buffer">The byte buffer.</param>
		/// <param name="offset">The data offset.</param>
		/// <param name="form">The form.</param>
		/// <param name="bytesRead">The number of bytes consumed while reading the header.</param>
		/// <returns>The parsed header if the operation succeeds, null otherwise.</returns>
		public static HeaderSdesRtpStreamId ParseBytes(DataBuffer buffer, int offset, HeaderExtensionForm form, out int bytesRead) {
			int id = 0;
			byte[] rtpStreamId = null;
			// The shared parser supplies the extension id and the raw UTF-8 stream id bytes, which
			// are handed to the base class as read.
			HeaderDataDescription.ParseBytes(buffer, offset, form, out bytesRead, out id, out rtpStreamId);
			return new HeaderSdesRtpStreamId(form, id, rtpStreamId);
		}
	}
}
