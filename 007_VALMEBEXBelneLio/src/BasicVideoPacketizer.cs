namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A basic implementation of <see cref="VideoPacketizer"/>.
	/// </summary>
	public class BasicVideoPacketizer : VideoPacketizer
	{
		/// <summary>
		/// Gets the string that identifies this element.
		/// </summary>
		/// <value>
		/// The label.
		/// </value>
		public override string Label
		{
			get { return "Basic Video Packetizer"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoPacketizer"/> class.
		/// </summary>
		/// <param name="format">The format.</param>
		public BasicVideoPacketizer(VideoFormat format) : base(format)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoPacketizer"/> class.
		/// </summary>
		/// <param name="inputFormat">The input format.</param>
		/// <param name="outputFormat">The output format.</param>
		public BasicVideoPacketizer(VideoFormat inputFormat, VideoFormat outputFormat) : base(inputFormat, outputFormat)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicVideoPacketizer"/> class.
		/// </summary>
		/// <param name="input">The input.</param>
		public BasicVideoPacketizer(IVideoOutput input) : base(input)
		{
		}

		/// <summary>
		/// Does the process frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <param name="inputBuffer">The input buffer.</param>
		protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			var inputBuffers = inputBuffer.DataBuffers;
			// One header slot per data buffer, matched by index. The buffer is built with the
			// input format, then Format is overwritten with OutputFormat.
			var packetizedBuffer = new PacketizedVideoBuffer(inputBuffer.Width, inputBuffer.Height, inputBuffers, inputBuffer.Format, new RtpPacketHeader[inputBuffers.Length]) { Format = OutputFormat };
			// Every header gets Marker set, so each data buffer is marked as ending a frame. This
			// matches the depacketizer, which treats every packet as both first and last.
			for(int i = 0; i < packetizedBuffer.RtpHeaders.Length; i++)
			{
				packetizedBuffer.RtpHeaders[i] = new RtpPacketHeader
				{
					Marker = true
				};
			}
			frame.AddBuffer(packetizedBuffer);
			RaiseFrame(frame);
		}

		/// <summary>
		/// Does the destroy.
		/// </summary>
		protected override void DoDestroy()
		{
		}

	}
}
