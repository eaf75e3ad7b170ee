namespace VALMEBEX.BelneLio.Rtp {

	/// <summary>
	/// The SDES MID RTP header extensions as specified by the MMUSIC working group in IETF RTP-EXT.
	/// </summary>
	internal class HeaderSdesMid : HeaderTextDescription {

		/// <summary>
		/// The extension URI from the RTP header extension spec; it identifies this header type
		/// when local extension ids are negotiated.
		/// </summary>
		internal const string FormalName = "urn:ietf:params:rtp-hdrext:sdes:mid";

		/// <summary>
		/// Initializes a new instance of the <see cref="HeaderSdesMid" /> class.
		/// </summary>
		/// <param name="form">The form.</param>
		/// <param name="text">The text.</param>
		public HeaderSdesMid(HeaderExtensionForm form, string text) : base(HeaderExtensionType.SdesMid, form, text) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="HeaderSdesMid" /> class.
		/// </summary>
		/// <param name="form">The form.</param>
		/// <param name="id">The identifier.</param>
		/// <param name="textUtf8">The text utf8.</param>
		public HeaderSdesMid(HeaderExtensionForm form, int id, byte[] textUtf8) : base(HeaderExtensionType.SdesMid, form, id, textUtf8) {}

		/// <summary>
		/// Parses a header from a byte array.
		/// </summary>
		/// <param name="buf">The byte buffer.</param>
		/// <param name="offset">The data offset.</param>
		/// <param name="form">The form.</param>
		/// <param name="bytesRead">The number of bytes consumed while reading the header.</param>
		/// <returns>The parsed header if the operation succeeds, null otherwise.</returns>
		public static HeaderSdesMid ParseBytes(DataBuffer buf, int offset, HeaderExtensionForm form, out int bytesRead) {

			int id = 0;
			byte[] uri = null;

			// The shared parser reads the extension id and the raw UTF-8 bytes; the bytes are
			// passed to the base class undecoded.
			HeaderDataDescription.ParseBytes(buf, offset, form, out bytesRead, out id, out uri);

			return new HeaderSdesMid(form, id, uri);
		}
	}
}
