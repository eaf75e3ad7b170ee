namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A stream that a renegotiating remote description adds: the SDP media description (m-section) no local stream matches.
	/// </summary>
	internal class StreamDescription
	{
		/// <summary>
		/// Gets the media description of the new stream.
		/// </summary>
		public Sdp.MediaDescription SdpMediaDescription { get; private set; }

		/// <summary>
		/// Stores the given media description as is; a null value is kept without a check.
		/// </summary>
		public StreamDescription(Sdp.MediaDescription sdpMediaDescription)
		{
			SdpMediaDescription = sdpMediaDescription;
		}
	}
}
