namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A basic implementation of <see cref="VideoDepacketizer"/>.
	/// </summary>
	public class BasicVideoDepacketizer : VideoDepacketizer<VideoFragment>
	{
		/// <summary>
		/// Gets the string that identifies this element.
		/// </summary>
		/// <value>
		/// The label.
		/// </value>
		public override string Label
		{
			get { return "Basic Video Depacketizer"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoDepacketizer"/> class.
		/// </summary>
		/// <param name="format">The format.</param>
		public BasicVideoDepacketizer(VideoFormat format) : base(format)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoDepacketizer"/> class.
		/// </summary>
		/// <param name="input">The input.</param>
		public BasicVideoDepacketizer(IVideoOutput input) : base(input)
		{
		}

		/// <summary>
		/// Creates the fragment.
		/// </summary>
		/// <param name="header">The header.</param>
		/// <param name="dataBuffer">The data buffer.</param>
		protected override VideoFragment DoCreateFragment(RtpPacketHeader header, DataBuffer dataBuffer)
		{
			// Each packet is taken as a whole frame on its own: First and Last are both true and
			// the header is not read, so nothing is joined across packets.
			return new VideoFragment
			{
				First = true,
				Last = true,
				Buffer = dataBuffer
			};
		}

		/// <summary>
		/// Determines whether the specified input buffer is a key frame.
		/// </summary>
		/// <param name="inputBuffer">The input buffer.</param>
		/// <returns>
		///   <c>true</c> if the specified input buffer is key frame; otherwise, <c>false</c>.
		/// </returns>
		protected override bool IsKeyFrame(DataBuffer inputBuffer)
		{
			// Every buffer is reported as a key frame, whatever its content.
			return true;
		}

		/// <summary>
		/// Does the destroy.
		/// </summary>
		protected override void DoDestroy()
		{
		}

	}
}
