namespace VALMEBEX.BelneLio.Rtp {

	/// <summary>
	/// The SDES RepairedRtpStreamId header.
	/// </summary>
	internal class HeaderSdesRepairedRtpStreamId : HeaderTextDescription {

		/// <summary>
		/// The extension URI for the repaired RTP stream id; it identifies this header type when
		/// local extension ids are negotiated.
		/// </summary>
		internal const string FormalName = "urn:ietf:params:rtp-hdrext:sdes:repaired-rtp-stream-id";

		/// <summary>
		/// Initializes a new instance of the <see cref="HeaderSdesRepairedRtpStreamId" /> class.
		/// </summary>
		/// <param name="form">The form.</param>
		/// <param name="text">The text.</param>
		public HeaderSdesRepairedRtpStreamId(HeaderExtensionForm form, string text) : base(HeaderExtensionType.SdesRepairedRtpStreamId, form, text) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="HeaderSdesRepairedRtpStreamId" /> class.
		/// </summary>
		/// <param name="form">The form.</param>
		/// <param name="id">The identifier.</param>
		/// <param name="textUtf8">The text utf8.</param>
		public HeaderSdesRepairedRtpStreamId(HeaderExtensionForm form, int id, byte[] textUtf8) : base(HeaderExtensionType.SdesRepairedRtpStreamId, form, id, textUtf8) {}

		/// <summary>
		/// Parses a header from a byte array.
		/// </summary>
		/// <param name="buf">The byte buffer.</param>
		/// <param name="offset">The data offset.</param>
		/// <param name="form">The form.</param>
		/// <param name="bytesRead">The number of bytes consumed while reading the header.</param>
		/// <returns>The parsed header if the operation succeeds, null otherwise.</returns>
		public static HeaderSdesRepairedRtpStreamId ParseBytes(DataBuffer buf, int offset, HeaderExtensionForm form, out int bytesRead) {
			int id = 0;
			byte[] rtpStreamId = null;
			// The shared parser supplies the extension id and the raw UTF-8 stream id bytes, which
			// are handed to the base class as read.
			HeaderDataDescription.ParseBytes(buf, offset, form, out bytesRead, out id, out rtpStreamId);
			return new HeaderSdesRepairedRtpStreamId(form, id, rtpStreamId);
		}
	}
}
